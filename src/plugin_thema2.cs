// Algumas NFS-e por alguns motivos só aceitam assim.
#define SEPARACAO_NAMESPACE_ERRADA
#define EMITIR_XML_SCHEMA_DIFERENTE
#define CONSULTA_NFSE_PRESTADOR
#define CONSULTA_NFSE_PRESTADOR_INCLUI_FAIXA
#define CANCELA_NFSE_PRESTADOR_INCLUI_CODIGO_CANCELAMENTO

using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace plugins
{	
	public class plugin_thema2 : IPluginSolucao
	{
		// Constantes
		private const string VERSAONOVA = "2";
		private const string VERSAO = "v2 17/05/2019";
		private const string NAMESPACE = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd";
		// Propriedades privadas
		private string protocolo;
				
		// Métodos de interface
		public void Versao(ref string versao)
		{
			versao = VERSAONOVA;
		}
		
		public void RetornaURLs(ref string producao, ref string homologacao)
		{
			producao = "http://nfse.gaspar.sc.gov.br/nfse/services/";
			homologacao = "http://nfsehml.gaspar.sc.gov.br/nfse/services/";
		}
		
		// Métodos privados
				
		private static bool ValidaCertificado(object sender, System.Security.Cryptography.X509Certificates.X509Certificate
			certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, 
			System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			Log.WriteLine("Validando certificado: " + certificate.GetName());
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

		public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url,
		                                  System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
		                                  ref string resposta)
		{
			Log.WriteLine("plugin_thema2 BeltaroEnviarLoteRps " + VERSAO);
			nfse_thema2.EnviarLoteRpsEnvio envioNovo = ConverteEnviarLoteRpsEnvio(envio);
			
			// Serializa o objeto Request em XML, colocando em um objeto Stream
			Stream stream = new MemoryStream(512000);
			XmlSerializer s = new XmlSerializer(typeof(nfse_thema2.EnviarLoteRpsEnvio));
			s.Serialize(stream, envioNovo);
			stream.Seek(0, SeekOrigin.Begin);
			
			// Converte
			Byte[] buffer = new Byte[stream.Length];
			stream.Read(buffer, 0, (int)stream.Length);
			string env_str = System.Text.Encoding.UTF8.GetString(buffer);
			
			#if SEPARACAO_NAMESPACE_ERRADA
			env_str = env_str.Replace("<EnviarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\">",
			                          "<EnviarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\">"
			                         );
			#endif
			env_str = env_str.Replace("<?xml version=\"1.0\"?>",
			                          "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>"
			                         );
			Log.WriteLine("ENVIO convertido\r\n" + env_str);
			XmlDocument documento = new XmlDocument();
			documento.LoadXml(env_str);
				
			// Assina RPS
			if (certificado != null) 
			{
				Log.WriteLine("certificado versao:" + certificado.Version);
				Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
				AssinadorXml.AssinaXML(certificado, "InfRps", "id", null, ref documento);
				// Assina Lote
				AssinadorXml.AssinaXML(certificado, "LoteRps", "id", null, ref documento);
			};
							
			env_str = documento.OuterXml;
			Log.WriteLine("ENVIO assinado\r\n" + env_str);
			
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_thema2.xsd", documento);
			
			// Chama serviço			
			proxy_thema2_rec.NFSEremessa gesrec = new proxy_thema2_rec.NFSEremessa(); 
			gesrec.Url = url + "NFSEremessa?wsdl";
					
			// Define certificado no caso de https
			if (url.StartsWith("https")) 
			{
				gesrec.ClientCertificates.Add(certificado);
			};
						
			string sret = gesrec.recepcionarLoteRpsLimitado(env_str);
						
			Log.WriteLine("RESPOSTA\r\n" + sret);
			resposta = ConverteEnviarLoteRpsResposta(sret);
		}
		
		public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url,
		                                                  System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
		                                                  int tentativas, int intervalo,
		                                                  ref string resposta)
		{
			Log.WriteLine("plugin_thema2 BeltaroEnviarLoteRpsSincrono " + VERSAO);
			BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
			
			if ( !resposta.Contains("<Protocolo>") )
			{
				// Troca a reposta para consulta
				resposta = resposta.Replace("EnviarLoteRpsResposta", "ConsultarLoteRpsResposta");
			}
			else
			{
				// Consulta situação do lote					
				int ini = resposta.IndexOf("<Protocolo>") + 11;
				int fim = resposta.IndexOf("</Protocolo>");
				string protocolo = resposta.Substring(ini, fim - ini);				
				BeltaroConsultarLoteRpsEnvio envioSituacao = new BeltaroConsultarLoteRpsEnvio();
				envioSituacao.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
				envioSituacao.ConsultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
				envioSituacao.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
				envioSituacao.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
				envioSituacao.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName;
				envioSituacao.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
				envioSituacao.ConsultarLoteRpsEnvio.Protocolo = protocolo;
				
				// Realiza consultas de situação
				string situacao = "1";
				for (int tentativa = 0; tentativa < tentativas; tentativa++)
				{
					resposta = ConsultarSituacaoLoteRps(envioSituacao, url, certificado);
					ini = resposta.IndexOf("<Situacao>") + 10;
					fim = resposta.IndexOf("</Situacao>");
					// Sem Situacao a resposta só tem mensagens de erro: a consulta do lote as devolve
					situacao = fim < 0 ? "3" : resposta.Substring(ini, fim - ini);
					Log.WriteLine("Situacao: " + situacao);
					/*
					0 = Aguardar
					1 = Não recebido
					2 = Não processado
					3 = Processado com erro
					4 = Processado com sucesso
					*/
					if ( situacao.Equals("3") || situacao.Equals("4") )
					{
						break;
					}
					System.Threading.Thread.Sleep(intervalo * 1000);
				}
				// Realiza consultas de lote
				if (situacao.Equals("1") || situacao.Equals("2"))
				{
					resposta = Rotinas.LoteNaoProcessado();
				}
				else
				{
					BeltaroConsultarLoteRps(envioSituacao, url, certificado, ref resposta);
				}
			}
		}
				
		private string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url,
		                                          System.Security.Cryptography.X509Certificates.X509Certificate2 certificado)
		{
			// Cria objeto consulta situação
			nfse_thema2.ConsultarSituacaoLoteRpsEnvio envSituacao = new nfse_thema2.ConsultarSituacaoLoteRpsEnvio();
			envSituacao.Prestador = new nfse_thema2.tcIdentificacaoPrestador();
			envSituacao.Prestador.Cnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
			envSituacao.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
			envSituacao.Protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;
			
			// Monta XML para enviar
			Stream stream = new MemoryStream(512000);
			XmlSerializer s = new XmlSerializer(typeof(nfse_thema2.ConsultarSituacaoLoteRpsEnvio));
			s.Serialize(stream, envSituacao);
			stream.Seek(0, SeekOrigin.Begin);
			// Converte
			Byte[] buffer = new Byte[stream.Length];
			stream.Read(buffer, 0, (int)stream.Length);
			string env_str = System.Text.Encoding.UTF8.GetString(buffer);
			Log.WriteLine("ENVIO CONSULTA SITUACAO\r\n" + env_str);
						
			proxy_thema2_con.NFSEconsulta geslot = new proxy_thema2_con.NFSEconsulta();
			geslot.Url = url + "NFSEconsulta?wsdl";
			if (url.StartsWith("https"))
			{
				geslot.ClientCertificates.Add(certificado);
			}
			string resp_str = geslot.consultarSituacaoLoteRps(env_str);
			Log.WriteLine("RESPOSTA CONSULTA SITUACAO\r\n" + resp_str);
			return resp_str;
		}

		public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url,
		                                     System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
		                                     ref string resposta)
		{			
			Log.WriteLine("plugin_thema2 BeltaroConsultarLoteRps " + VERSAO);
			nfse_thema2.ConsultarLoteRpsEnvio envioNovo = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);
			
			// Serializa o objeto Request em XML, colocando em um objeto Stream
			Stream stream = new MemoryStream(512000);						
			XmlSerializer s = new XmlSerializer(typeof(nfse_thema2.ConsultarLoteRpsEnvio));
			s.Serialize(stream, envioNovo);				
			stream.Seek(0, SeekOrigin.Begin);
			
			// Converte
			Byte[] buffer = new Byte[stream.Length];
			stream.Read(buffer, 0, (int)stream.Length);
			string env_str = System.Text.Encoding.UTF8.GetString(buffer);
			Log.WriteLine("ENVIO convertido\r\n" + env_str);
			XmlDocument documento = new XmlDocument();
			documento.LoadXml(env_str);
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_thema2.xsd", documento);
			
			// Chama serviço					
			proxy_thema2_con.NFSEconsulta geslot = new proxy_thema2_con.NFSEconsulta();
			geslot.Url = url + "NFSEconsulta?wsdl";
			
			// Define certificado no caso de https
			if (url.StartsWith("https"))
			{
				geslot.ClientCertificates.Add(certificado);
			};
			
			string sret = geslot.consultarLoteRps(env_str);
			
			Log.WriteLine("RESPOSTA\r\n" + sret);
			resposta = ConverteConsultarLoteRpsResposta(sret, envio);
		}
		
		public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url,
		                                      System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
		                                      ref string resposta)
		{
			Log.WriteLine("plugin_thema2 BeltaroConsultarNfseRps " + VERSAO);
			nfse_thema2.ConsultarNfseRpsEnvio envioNovo = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

			// Serializa o objeto Request em XML, colocando em um objeto Stream
			Stream stream = new MemoryStream(512000);
			XmlSerializer s = new XmlSerializer(typeof(nfse_thema2.ConsultarNfseRpsEnvio));
			s.Serialize(stream, envioNovo);
			stream.Seek(0, SeekOrigin.Begin);
						
			// Converte
			Byte[] buffer = new Byte[stream.Length];
			stream.Read(buffer, 0, (int)stream.Length);			
			string env_str = System.Text.Encoding.UTF8.GetString(buffer);
			Log.WriteLine("ENVIO convertido\r\n" + env_str);
			XmlDocument documento = new XmlDocument();
			documento.LoadXml(env_str);
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_thema2.xsd", documento); 
			
			// Chama serviço
			proxy_thema2_con.NFSEconsulta geslot = new proxy_thema2_con.NFSEconsulta();
			geslot.Url = url + "NFSEconsulta?wsdl";
			
			// Define certificado no caso de https
			if (url.StartsWith("https"))
			{
				geslot.ClientCertificates.Add(certificado);
			};

			string sret = geslot.consultarNfsePorRps(env_str);
						
			Log.WriteLine("RESPOSTA\r\n" + sret);
			resposta = ConverteConsultarNfseRpsResposta(sret, envio);
		}
		
		public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url,
		                                   System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
		                                   ref string resposta)
		{
			Log.WriteLine("plugin_thema2 BeltaroConsultarNfse " + VERSAO);
			nfse_thema2.ConsultarNfseEnvio envioNovo = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);

			// Serializa o objeto Request em XML, colocando em um objeto Stream
			Stream stream = new MemoryStream(512000);
			XmlSerializer s = new XmlSerializer(typeof(nfse_thema2.ConsultarNfseEnvio));
			s.Serialize(stream, envioNovo);
			stream.Seek(0, SeekOrigin.Begin);
						
			// Converte
			Byte[] buffer = new Byte[stream.Length];
			stream.Read(buffer, 0, (int)stream.Length);			
			string env_str = System.Text.Encoding.UTF8.GetString(buffer);
			Log.WriteLine("ENVIO convertido\r\n" + env_str);
			XmlDocument documento = new XmlDocument();
			documento.LoadXml(env_str);
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_thema2.xsd", documento); 
			
			// Chama serviço
			proxy_thema2_con.NFSEconsulta geslot = new proxy_thema2_con.NFSEconsulta();
			geslot.Url = url + "NFSEconsulta?wsdl";
			
			// Define certificado no caso de https
			if (url.StartsWith("https"))
			{
				geslot.ClientCertificates.Add(certificado);
			};

			string sret = geslot.consultarNfse(env_str);
						
			Log.WriteLine("RESPOSTA\r\n" + sret);
			resposta = ConverteConsultarNfseResposta(sret, envio);
		}

		public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url,
		                                  System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
		                                  ref string resposta)
		{
			Log.WriteLine("plugin_thema2 BeltaroCancelarNfse " + VERSAO);
			nfse_thema2.CancelarNfseEnvio envioNovo = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);
			
			// Serializa o objeto Request em XML, colocando em um objeto Stream
			Stream stream = new MemoryStream(512000);
			XmlSerializer s = new XmlSerializer(typeof(nfse_thema2.CancelarNfseEnvio));
			s.Serialize(stream, envioNovo);
			stream.Seek(0, SeekOrigin.Begin);
			
			// Converte
			Byte[] buffer = new Byte[stream.Length];
			stream.Read(buffer, 0, (int)stream.Length);
			string env_str = System.Text.Encoding.UTF8.GetString(buffer);
			#if SEPARACAO_NAMESPACE_ERRADA
			env_str = env_str.Replace("<CancelarNfseEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\">",
			                          "<CancelarNfseEnvio xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\">"
			                         );
			#endif
			#if EMITIR_XML_SCHEMA_DIFERENTE
			env_str = env_str.Replace("<?xml version=\"1.0\"?>",
			                          "<?xml version=\"1.0\" encoding=\"iso-8859-1\" standalone=\"yes\"?>"
			                         );
			env_str = env_str.Replace("<Pedido>",
			                          "<Pedido xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\">"
			                         );
			#endif
			Log.WriteLine("ENVIO convertido\r\n" + env_str);
			XmlDocument documento = new XmlDocument();
			documento.LoadXml(env_str);
			
			// Assina pedido de cancelamento
			// Não tem validação pelo serviço :-/
			if (certificado != null) {
				AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "id", null, ref documento);
				env_str = documento.OuterXml;
			};
			
			Log.WriteLine("ENVIO assinado\r\n" + env_str);
			proxy_thema2_can.NFSEcancelamento gescan = new proxy_thema2_can.NFSEcancelamento();
			gescan.Url = url + "NFSEcancelamento?wsdl";
			
			// Define certificado no caso de https
			if (url.StartsWith("https"))
			{
				gescan.ClientCertificates.Add(certificado);
			};
			
			string sret = gescan.cancelarNfse(env_str);
			
			Log.WriteLine("RESPOSTA\r\n" + sret);
			resposta = ConverteCancelarNfseResposta(sret, envio);
		}
		
		private nfse_thema2.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
		{			
			nfse_thema2.EnviarLoteRpsEnvio dest = new nfse_thema2.EnviarLoteRpsEnvio();
			
			// LoteRps
			dest.LoteRps = new nfse_thema2.tcLoteRps();
			dest.LoteRps.id = "L" + orig.EnviarLoteRpsEnvio.LoteRps.Id;
			dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
			dest.LoteRps.Cnpj = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
			dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
			dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            
			// Colunas RPS
			dest.LoteRps.ListaRps = new nfse_thema2.tcRps[dest.LoteRps.QuantidadeRps];
			for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
			{
				dest.LoteRps.ListaRps[i] = new nfse_thema2.tcRps();
               	dest.LoteRps.ListaRps[i].InfRps = new nfse_thema2.tcInfRps();
               	nfse_thema2.tcInfRps infRPSDest = dest.LoteRps.ListaRps[i].InfRps;
               	tcInfRps infRPSOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
               	tcInfDeclaracaoPrestacaoServico infDeclaracaoOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
               	                	
               	// Servico
               	infRPSDest.Servico = new nfse_thema2.tcDadosServico();
               	nfse_thema2.tcDadosServico servicoDest = infRPSDest.Servico;
               	tcDadosServico servicoOrig = infDeclaracaoOrig.Servico;
               	
               	infRPSDest.id = "R" + infRPSOrig.Id;
               	infRPSDest.IdentificacaoRps = new nfse_thema2.tcIdentificacaoRps();
               	infRPSDest.IdentificacaoRps.Numero = infRPSOrig.IdentificacaoRps.Numero;
               	infRPSDest.IdentificacaoRps.Serie = infRPSOrig.IdentificacaoRps.Serie;
               	infRPSDest.IdentificacaoRps.Tipo = infRPSOrig.IdentificacaoRps.Tipo;
               	infRPSDest.DataEmissao = infRPSOrig.DataEmissao;
               	int codigoMunicipioPrestador = orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
               	int codigoMunicipioCliente = infDeclaracaoOrig.Tomador != null && infDeclaracaoOrig.Tomador.Endereco != null ? infDeclaracaoOrig.Tomador.Endereco.CodigoMunicipio : 0;
               	int codigoMunicipioServico = infDeclaracaoOrig.Servico.MunicipioIncidencia;
               	// Natureza operacao
				if (infDeclaracaoOrig.Tomador != null)
				{
					if ( (codigoMunicipioPrestador == codigoMunicipioCliente) && (infDeclaracaoOrig.Servico.IssRetido == 1) )
						infRPSDest.NaturezaOperacao = 51;
					else if ( (codigoMunicipioPrestador != codigoMunicipioCliente) && (infDeclaracaoOrig.Servico.IssRetido == 1) )
						infRPSDest.NaturezaOperacao = 61;
					else if ( (codigoMunicipioPrestador == codigoMunicipioCliente) && (infDeclaracaoOrig.Servico.IssRetido == 2) )
						infRPSDest.NaturezaOperacao = 52;
					else if ( (codigoMunicipioPrestador != codigoMunicipioCliente) && (infDeclaracaoOrig.Servico.IssRetido == 2) )
						infRPSDest.NaturezaOperacao = 62;
					else if ( (codigoMunicipioPrestador == codigoMunicipioCliente) && (servicoOrig.ExigibilidadeISS == 3))
						infRPSDest.NaturezaOperacao = 58;
					else if ( (codigoMunicipioPrestador != codigoMunicipioCliente) && (servicoOrig.ExigibilidadeISS == 3))
						infRPSDest.NaturezaOperacao = 68;
					else if ( (codigoMunicipioPrestador == codigoMunicipioCliente) && (infDeclaracaoOrig.OptanteSimplesNacional == 1) )
						infRPSDest.NaturezaOperacao = 59;
					else if ( (codigoMunicipioPrestador != codigoMunicipioCliente) && (infDeclaracaoOrig.OptanteSimplesNacional == 1) )
						infRPSDest.NaturezaOperacao = 69;						
				} else {
					if ( (codigoMunicipioPrestador != codigoMunicipioServico)  && (infDeclaracaoOrig.Servico.IssRetido == 1) )
							infRPSDest.NaturezaOperacao = 63;
					else if ( (codigoMunicipioPrestador != codigoMunicipioServico) && (infDeclaracaoOrig.Servico.IssRetido == 2) )
						infRPSDest.NaturezaOperacao = 64;
				}
               	if (infDeclaracaoOrig.Tomador != null && infDeclaracaoOrig.Tomador.Endereco != null && infDeclaracaoOrig.Tomador.Endereco.Uf.Equals("EX"))
               		infRPSDest.NaturezaOperacao = 79;

               	infRPSDest.RegimeEspecialTributacaoSpecified = infDeclaracaoOrig.RegimeEspecialTributacaoSpecified;
               	infRPSDest.RegimeEspecialTributacao = infDeclaracaoOrig.RegimeEspecialTributacao;
				infRPSDest.OptanteSimplesNacional = infDeclaracaoOrig.OptanteSimplesNacional;
				infRPSDest.IncentivadorCultural = infDeclaracaoOrig.IncentivoFiscal;
				infRPSDest.Status = infRPSOrig.Status;
            	if (infRPSOrig.RpsSubstituido != null) {
	               	infRPSDest.RpsSubstituido = new nfse_thema2.tcIdentificacaoRps();
	               	infRPSDest.RpsSubstituido.Numero = infRPSOrig.RpsSubstituido.Numero;
	               	infRPSDest.RpsSubstituido.Serie = infRPSOrig.RpsSubstituido.Serie;
	               	infRPSDest.RpsSubstituido.Tipo = infRPSOrig.RpsSubstituido.Tipo;
            	}
               	// Serviço::Valores
               	servicoDest.Valores = new nfse_thema2.tcValores();
            	nfse_thema2.tcValores valoresDest = servicoDest.Valores;
				tcValoresDeclaracaoServico valoresOrig = servicoOrig.Valores;
				valoresDest.ValorServicos = valoresOrig.ValorServicos;
				valoresDest.ValorDeducoes = valoresOrig.ValorDeducoes;
				valoresDest.ValorDeducoesSpecified = valoresOrig.ValorDeducoesSpecified;
				valoresDest.ValorPis = valoresOrig.ValorPis;
				valoresDest.ValorPisSpecified = valoresOrig.ValorPisSpecified;
				valoresDest.ValorCofins = valoresOrig.ValorCofins;
				valoresDest.ValorCofinsSpecified = valoresOrig.ValorCofinsSpecified;
				valoresDest.ValorInss = valoresOrig.ValorInss;
				valoresDest.ValorInssSpecified = valoresOrig.ValorInssSpecified;
				valoresDest.ValorIr = valoresOrig.ValorIr;
				valoresDest.ValorIrSpecified = valoresOrig.ValorIrSpecified;
				valoresDest.ValorCsll = valoresOrig.ValorCsll;
				valoresDest.ValorCsllSpecified = valoresOrig.ValorCsllSpecified;
				infRPSDest.Servico.Valores.IssRetido = servicoOrig.IssRetido;
				valoresDest.ValorIss = valoresOrig.ValorIss;
				valoresDest.ValorIssSpecified = valoresOrig.ValorIssSpecified;
				valoresDest.OutrasRetencoes = valoresOrig.OutrasRetencoes;
				valoresDest.OutrasRetencoesSpecified = valoresOrig.OutrasRetencoesSpecified;
				valoresDest.BaseCalculoSpecified = true;
				valoresDest.BaseCalculo = valoresOrig.ValorServicos;
				if ( valoresOrig.ValorDeducoesSpecified )
				{
					valoresDest.BaseCalculo -= valoresOrig.ValorDeducoes;
				}
				if ( valoresOrig.DescontoIncondicionadoSpecified )
				{
					valoresDest.BaseCalculo -= valoresOrig.DescontoIncondicionado;
				}				
				valoresDest.Aliquota = valoresOrig.Aliquota / 100;
				valoresDest.AliquotaSpecified = valoresOrig.AliquotaSpecified;				
				if ( servicoOrig.IssRetido == 1 )
				{
					valoresDest.ValorIssRetidoSpecified = true;
					valoresDest.ValorIssRetido = valoresDest.ValorIss;
				}
				else
				{
					valoresDest.ValorIssRetidoSpecified = false;
					valoresDest.ValorIssRetido = 0;
				}
				
				valoresDest.ValorLiquidoNfseSpecified = true;
				valoresDest.ValorLiquidoNfse = valoresOrig.ValorServicos - valoresDest.ValorIssRetido;
				if ( valoresOrig.ValorPisSpecified )
					valoresDest.ValorLiquidoNfse -= valoresOrig.ValorPis;
				if ( valoresOrig.ValorCofinsSpecified )
					valoresDest.ValorLiquidoNfse -= valoresOrig.ValorCofins;
				if ( valoresOrig.ValorInssSpecified )
					valoresDest.ValorLiquidoNfse -= valoresOrig.ValorInss;
				if ( valoresOrig.ValorIrSpecified )
					valoresDest.ValorLiquidoNfse -= valoresOrig.ValorIr;
				if ( valoresOrig.ValorCsllSpecified )
					valoresDest.ValorLiquidoNfse -= valoresOrig.ValorCsll;
				if ( valoresOrig.OutrasRetencoesSpecified )
					valoresDest.ValorLiquidoNfse -= valoresOrig.OutrasRetencoes;
				if ( valoresOrig.DescontoIncondicionadoSpecified )
					valoresDest.ValorLiquidoNfse -= valoresOrig.DescontoIncondicionado;
				if ( valoresOrig.DescontoCondicionadoSpecified )
					valoresDest.ValorLiquidoNfse -= valoresOrig.DescontoCondicionado;
				
				valoresDest.DescontoCondicionado = valoresOrig.DescontoCondicionado;
				valoresDest.DescontoCondicionadoSpecified = valoresOrig.DescontoCondicionadoSpecified;
				valoresDest.DescontoIncondicionado = valoresOrig.DescontoIncondicionado;
				valoresDest.DescontoIncondicionadoSpecified = valoresOrig.DescontoIncondicionadoSpecified;
				
				// Campos diretos
				servicoDest.ItemListaServico = servicoOrig.ItemListaServico;
				servicoDest.CodigoCnaeSpecified = servicoOrig.CodigoCnaeSpecified;
				servicoDest.CodigoCnae = servicoOrig.CodigoCnae;
				servicoDest.CodigoTributacaoMunicipio = servicoOrig.CodigoTributacaoMunicipio;
				servicoDest.Discriminacao = servicoOrig.Discriminacao;
				servicoDest.CodigoMunicipio = servicoOrig.CodigoMunicipio;
				
               	// Prestador
               	infRPSDest.Prestador = new nfse_thema2.tcIdentificacaoPrestador();
               	infRPSDest.Prestador.Cnpj = infDeclaracaoOrig.Prestador.CpfCnpj.Item;
               	infRPSDest.Prestador.InscricaoMunicipal = infDeclaracaoOrig.Prestador.InscricaoMunicipal;
               	// Tomador
               	if (infDeclaracaoOrig.Tomador != null) 
               	{               		
	               	infRPSDest.Tomador = new nfse_thema2.tcDadosTomador();               		
               		// Cópia de variáveis por questões de simplicidade (não altera nada fora do método)
               		nfse_thema2.tcDadosTomador tomadorDest = infRPSDest.Tomador;               		
               		tcDadosTomador tomadorOrig = infDeclaracaoOrig.Tomador;
               		// Identificação
               		if ( (tomadorOrig.IdentificacaoTomador != null) && (tomadorOrig.Endereco == null || ! tomadorOrig.Endereco.Uf.Equals("EX")) )
               		{
               			tomadorDest.IdentificacaoTomador = new nfse_thema2.tcIdentificacaoTomador();
               			
               			if (tomadorOrig.IdentificacaoTomador.CpfCnpj != null)
               			{
			               	tomadorDest.IdentificacaoTomador.CpfCnpj = new nfse_thema2.tcCpfCnpj();
			               	tomadorDest.IdentificacaoTomador.CpfCnpj.ItemElementName = (tomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_thema2.ItemChoiceType.Cnpj : nfse_thema2.ItemChoiceType.Cpf);
			               	tomadorDest.IdentificacaoTomador.CpfCnpj.Item = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
			               	
               			}
               			tomadorDest.IdentificacaoTomador.InscricaoMunicipal = tomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
               		}
               		tomadorDest.RazaoSocial = tomadorOrig.RazaoSocial;
               		if (tomadorOrig.Endereco != null) 
               		{
               			tomadorDest.Endereco = new nfse_thema2.tcEndereco();
               			tomadorDest.Endereco.Endereco = tomadorOrig.Endereco.Endereco;
               			tomadorDest.Endereco.Numero = tomadorOrig.Endereco.Numero;
               			tomadorDest.Endereco.Complemento = tomadorOrig.Endereco.Complemento;
               			tomadorDest.Endereco.Bairro = tomadorOrig.Endereco.Bairro;
               			tomadorDest.Endereco.CodigoMunicipioSpecified = tomadorOrig.Endereco.CodigoMunicipioSpecified;
               			tomadorDest.Endereco.CodigoMunicipio = tomadorOrig.Endereco.CodigoMunicipio;
               			tomadorDest.Endereco.Uf = tomadorOrig.Endereco.Uf;
               			tomadorDest.Endereco.CepSpecified = true;
               			tomadorDest.Endereco.Cep = int.Parse(tomadorOrig.Endereco.Cep);
               		};
               		if (tomadorOrig.Contato != null)
               		{
               			tomadorDest.Contato = new nfse_thema2.tcContato();
               			tomadorDest.Contato.Telefone = tomadorOrig.Contato.Telefone;
               			tomadorDest.Contato.Email = tomadorOrig.Contato.Email;
               		};
               	}
				dest.LoteRps.ListaRps[i].InfRps.IntermediarioServico = null;
			}
			return dest;
			
		}
		
		private string ConverteEnviarLoteRpsResposta(string orig)
		{
			// Pode ter apenas a lista de 
			// mensagens de retorno com os erros encontrados na validação do envio, ou:
			//
			// A resposta de recebimento, com o número do protocolo,
			// número do lote e data de recebimento
			string dest = "";
			XmlDocument xmlDocumentOrig = new XmlDocument();
			XmlNodeList xnldRecebimento = null;
			XmlNodeList xnldMensagemRetorno = null;
			XmlNodeList xnldCodigo = null;
			XmlNodeList xnldMensagem = null;
			XmlNodeList xnldCorrecao = null;
			dest = orig;
			try
			{
				xmlDocumentOrig.LoadXml(dest);
				xnldRecebimento = xmlDocumentOrig.GetElementsByTagName("DataRecebimento", "*");
				xnldMensagemRetorno = xmlDocumentOrig.GetElementsByTagName("MensagemRetorno", "*");
				xnldCodigo = xmlDocumentOrig.GetElementsByTagName("Codigo", "*");
				xnldMensagem = xmlDocumentOrig.GetElementsByTagName("Mensagem", "*");
				xnldCorrecao = xmlDocumentOrig.GetElementsByTagName("Correcao", "*");
				Log.WriteLine("Passou aqui: ");
				
				// Resposta de erro
				if (xnldCodigo != null && xnldCodigo.Count == 1)
				{
					dest = "" +
                        "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<ListaMensagemRetorno>" +
                        "<MensagemRetorno>" +
                        "<Codigo>" + xnldCodigo[0].InnerText + "</Codigo>" +
                        "<Mensagem>" + System.Security.SecurityElement.Escape(xnldMensagem[0].InnerText) + "</Mensagem>";
					if ( xnldCorrecao != null && xnldCorrecao.Count > 0 && xnldCorrecao[0].InnerText != "")
					{
						dest += "<Correcao>" + System.Security.SecurityElement.Escape(xnldCorrecao[0].InnerText) + "</Correcao>";
					}
					dest += "</MensagemRetorno>" +
						"</ListaMensagemRetorno>" +
						"</EnviarLoteRpsResposta>";
				}
				// Resposta de processamento
				else
				{
					if (xnldMensagemRetorno != null && xnldMensagemRetorno.Count > 0) 
					{
						string mensagens = "";						
						foreach (XmlNode xndMR in xnldMensagemRetorno)
						{
							mensagens += "" +
                                "<MensagemRetorno>" +
                                "<Codigo>" + xndMR.ChildNodes.Item(0).InnerText + "</Codigo>" +
                                "<Mensagem>" + System.Security.SecurityElement.Escape(xndMR.ChildNodes.Item(1).InnerText) + "</Mensagem>";
							mensagens += "</MensagemRetorno>";
						}
						dest = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
							"<ListaMensagemRetorno>" +
							mensagens +
							"</ListaMensagemRetorno>" +
							"</EnviarLoteRpsResposta>";
					}
					// Resposta de recebimento
					else
					{
						string numerolote = xmlDocumentOrig.GetElementsByTagName("NumeroLote", "*")[0].InnerText;
						string protocolo = xmlDocumentOrig.GetElementsByTagName("Protocolo", "*")[0].InnerText;
						dest = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                           "<NumeroLote>" + numerolote + "</NumeroLote>" +
                           "<DataRecebimento>" + xnldRecebimento[0].InnerText + "</DataRecebimento>" +
                           "<Protocolo>" + protocolo + "</Protocolo>" +
                           "</EnviarLoteRpsResposta>";
					}
				}
			}
			catch (System.Exception ex)
			{
				Log.WriteLine("ERRO converteEnviarLoteRpsRespostaOrig(): " + ex.ToString());
				dest = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
					"<ListaMensagemRetorno>" +
					"<MensagemRetorno>" +
					"<Codigo>E99</Codigo>"+
					"<Mensagem>Erro de exceção no plugin_thema2</Mensagem>" +
					"<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>"+
					"</MensagemRetorno>"+
					"</ListaMensagemRetorno>" +
					"</EnviarLoteRpsResposta>";
			}
			return dest;
		}
		
		public nfse_thema2.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(ConsultarLoteRpsEnvio orig)
		{
			// Consulta lote
			nfse_thema2.ConsultarLoteRpsEnvio dest = new nfse_thema2.ConsultarLoteRpsEnvio();
			dest.Prestador = new nfse_thema2.tcIdentificacaoPrestador();
			dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
			dest.Protocolo = orig.Protocolo;
			return dest; 
		}
		
		public string ConverteConsultarLoteRpsResposta(string respPref, BeltaroConsultarLoteRpsEnvio envio)
		{
			string dest = "";
			try
			{
				XmlDocument doc = new XmlDocument();
				XmlNodeList resposta = null;
				XmlNodeList emissao = null;
				XmlNodeList competencia = null;
				XmlNodeList numero = null;
				XmlNodeList serie = null;
				XmlNodeList codVerificacao = null;
				XmlNodeList identificacaorps = null;
				string numeroRPS = "";
				doc.LoadXml(respPref);
				emissao = doc.GetElementsByTagName("DataEmissao", "*");
				competencia = doc.GetElementsByTagName("Competencia", "*");
				numero = doc.GetElementsByTagName("Numero", "*");
				serie = doc.GetElementsByTagName("Serie", "*");
				codVerificacao = doc.GetElementsByTagName("CodigoVerificacao", "*");
				identificacaorps = doc.GetElementsByTagName("IdentificacaoRps", "*");
				foreach (XmlNode id in identificacaorps)
				{
					numeroRPS = id.ChildNodes.Item(0).InnerText;
					break;
				}
				string mensagens = "";
				string situacao = "";
				if (numero !=null && numero.Count > 0)
				{
					dest = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<Situacao>4</Situacao>" +
						"<ListaNfse>" +
						"<CompNfse>" +
						"<Nfse>" +
						"<InfNfse>" +
						"<Numero>" + numero[0].InnerText + "</Numero>" +
						"<CodigoVerificacao>" + codVerificacao[0].InnerText + "</CodigoVerificacao>" +
						"<DataEmissao>" + emissao[0].InnerText + "</DataEmissao>" + 
						"<DeclaracaoPrestacaoServico>" +
						"<InfDeclaracaoPrestacaoServico>" +
						"<Rps>" +
						"<IdentificacaoRps>" +
						"<Numero>"+numeroRPS+"</Numero>" +
						"<Serie>" + serie[0].InnerText + "</Serie>" +
						"<Tipo>1</Tipo>" +
						"</IdentificacaoRps>" +
						"<DataEmissao>" + emissao[0].InnerText + "</DataEmissao>" +
						"<Status>1</Status>" +
						"</Rps>" +
						"<Competencia>" + competencia[0].InnerText + "</Competencia>" +
						"</InfDeclaracaoPrestacaoServico>" +
						"</DeclaracaoPrestacaoServico>" +
						"</InfNfse>" +
						"</Nfse>" +
						"</CompNfse>" +
						"</ListaNfse>" +
						"</ConsultarLoteRpsResposta>";
				}
				else
				{
					if ( resposta == null || resposta.Count == 0) 
					{
						resposta = doc.GetElementsByTagName("MensagemRetorno", "*");
						if ( resposta.Count == 0 ) {
							mensagens = "<MensagemRetorno><Codigo>E999</Codigo>" +
								"<Mensagem>Resposta da Prefeitura retornada vazia</Mensagem>" +
								"<Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao>" +
								"</MensagemRetorno>";
						}
						XmlNodeList codigos = doc.GetElementsByTagName("Codigo", "*");
						XmlNodeList textosMensagem = doc.GetElementsByTagName("Mensagem", "*");
						for (int i = 0; i < codigos.Count; i++){
							XmlElement correcao = codigos[i].ParentNode["Correcao", codigos[i].NamespaceURI];
	                        mensagens = "" +
	                           mensagens +
	                           "<MensagemRetorno>" +
	                           "<Codigo>" + codigos[i].InnerText + "</Codigo>" +
	                           "<Mensagem>" + System.Security.SecurityElement.Escape(textosMensagem[i].InnerText) + "</Mensagem>"+
	                           (correcao != null ? "<Correcao>" + System.Security.SecurityElement.Escape(correcao.InnerText) + "</Correcao>" : "") +
	                           "</MensagemRetorno>";
	                        situacao = "3";
							Log.WriteLine("RESP " + mensagens);
						}
					}
					else
					{
						mensagens = "<MensagemRetorno><Codigo>E999</Codigo>" +
							"<Mensagem>Lote ainda não processado.</Mensagem>" +
							"<Correcao>Realize a Consulta do Lote mais tarde!</Correcao>" +
							"</MensagemRetorno>";
						situacao = "2";
					}
					dest = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<Situacao>" + situacao + "</Situacao>" +
						"<ListaMensagemRetorno>" + mensagens + "</ListaMensagemRetorno>" +
						"</ConsultarLoteRpsResposta>";
				}
			}
			catch (System.Exception ex){
				Log.WriteLine("Nota com erro 2: catch " + ex.Message);
				dest = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
					"<Situacao>1</Situacao>" +
					"<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
					"<Mensagem>Erro de exceção no plugin_thema2</Mensagem>" +
					"<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>"+
					"</MensagemRetorno></ListaMensagemRetorno>" +
					"</ConsultarLoteRpsResposta>";
			}
			return dest;
		}
		
		public nfse_thema2.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(ConsultarNfseRpsEnvio orig)
		{
			// Consulta NFSE/RPS
			nfse_thema2.ConsultarNfseRpsEnvio dest = new nfse_thema2.ConsultarNfseRpsEnvio();
			dest.Prestador = new nfse_thema2.tcIdentificacaoPrestador();
			dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
			dest.IdentificacaoRps = new nfse_thema2.tcIdentificacaoRps();
			dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
			dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
			dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;
			return dest;
		}

		public string ConverteConsultarNfseRpsResposta(string respPref, BeltaroConsultarNfseRpsEnvio envio)
		{
			string dest = "";
			try
			{
				XmlDocument doc = new XmlDocument();
				XmlNodeList resposta = null;
				XmlNodeList emissao = null;
				XmlNodeList numero = null;
				XmlNodeList serie = null;
				XmlNodeList codVerificacao = null;
				XmlNodeList identificacaorps = null;
				string numeroRPS="";
				doc.LoadXml(respPref);
				emissao = doc.GetElementsByTagName("DataEmissao", "*");
				numero = doc.GetElementsByTagName("Numero", "*");
				serie = doc.GetElementsByTagName("Serie", "*");
				codVerificacao = doc.GetElementsByTagName("CodigoVerificacao", "*");
				identificacaorps = doc.GetElementsByTagName("IdentificacaoRps", "*");
				foreach (XmlNode id in identificacaorps)
				{
					numeroRPS = id.ChildNodes.Item(0).InnerText;
				}
				string mensagens = "";
				if (numero !=null && numero.Count > 0)
				{
					dest = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<CompNfse>" +
						"<Nfse>" +
						"<InfNfse>" +
						"<Numero>" + numero[0].InnerText + "</Numero>" +
						"<CodigoVerificacao>" + codVerificacao[0].InnerText + "</CodigoVerificacao>" +
						"<DataEmissao>" + emissao[0].InnerText + "</DataEmissao>" +
						"<DeclaracaoPrestacaoServico>" +
						"<InfDeclaracaoPrestacaoServico>" +
						"<Rps>" +
						"<IdentificacaoRps>" +
						"<Numero>"+numeroRPS+"</Numero>" +
						"<Serie>" + serie[0].InnerText + "</Serie>" +
						"<Tipo>1</Tipo>" +
						"</IdentificacaoRps>" +
						"<DataEmissao>" + emissao[0].InnerText + "</DataEmissao>" +
						"<Status>1</Status>" +
						"</Rps>" +
						"<Competencia>" + emissao[0].InnerText + "</Competencia>" +
						"</InfDeclaracaoPrestacaoServico>" +
						"</DeclaracaoPrestacaoServico>" +
						"</InfNfse>" +
						"</Nfse>" +
						"</CompNfse>" +
						"</ConsultarNfseRpsResposta>";
				}
				else
				{
					if ( resposta == null || resposta.Count == 0 )
					{
						resposta = doc.GetElementsByTagName("MensagemRetorno", "*");
						if ( resposta.Count == 0 )
						{
							mensagens = "<MensagemRetorno><Codigo>E999</Codigo>" +
								"<Mensagem>Resposta da Prefeitura retornada vazia</Mensagem>" +
								"<Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao>" +
								"</MensagemRetorno>";
						}
						XmlNodeList codigos = doc.GetElementsByTagName("Codigo", "*");
						XmlNodeList textosMensagem = doc.GetElementsByTagName("Mensagem", "*");
						for (int i = 0; i < codigos.Count; i++){
	                        mensagens = mensagens +
	                           "<MensagemRetorno>" +
	                           "<Codigo>" + codigos[i].InnerText + "</Codigo>" +
	                           "<Mensagem>" + System.Security.SecurityElement.Escape(textosMensagem[i].InnerText) + "</Mensagem>"+
	                           "</MensagemRetorno>";
							Log.WriteLine("RESP " + mensagens);
						}
					}
					else
					{
						mensagens = "<MensagemRetorno><Codigo>E999</Codigo>" +
							"<Mensagem>Lote ainda não processado.</Mensagem>" +
							"<Correcao>Realize a Consulta do Lote mais tarde!</Correcao>" +
							"</MensagemRetorno>";
					}
					dest = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<ListaMensagemRetorno>" + mensagens + "</ListaMensagemRetorno>" +
						"</ConsultarNfseRpsResposta>";
				}
			}
			catch (System.Exception ex){
				Log.WriteLine("Nota com erro 2: catch " + ex.Message);
				dest = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
					"<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
					"<Mensagem>Erro de exceção no plugin_thema2</Mensagem>" +
					"<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>"+
					"</MensagemRetorno></ListaMensagemRetorno>" +
					"</ConsultarNfseRpsResposta>";
			}
			return dest;
		}
		
		public nfse_thema2.ConsultarNfseEnvio ConverteConsultarNfseEnvio(ConsultarNfseFaixaEnvio orig)
		{
			nfse_thema2.ConsultarNfseEnvio dest = new nfse_thema2.ConsultarNfseEnvio();				
			dest.Prestador = new nfse_thema2.tcIdentificacaoPrestador();
			dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
#if CONSULTA_NFSE_PRESTADOR_INCLUI_FAIXA
			dest.NumeroNfse = orig.Faixa.NumeroNfseInicial;
#endif
			return dest;
		}
				
		public nfse_thema2.CancelarNfseEnvio ConverteCancelarNfseEnvio(CancelarNfseEnvio orig)
		{
			// Cancela NFSE
			nfse_thema2.CancelarNfseEnvio dest = new nfse_thema2.CancelarNfseEnvio();
			dest.Pedido = new nfse_thema2.tcPedidoCancelamento();
			dest.Pedido.InfPedidoCancelamento = new nfse_thema2.tcInfPedidoCancelamento();
			dest.Pedido.InfPedidoCancelamento.id = "C" + orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_thema2.tcIdentificacaoNfse();
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
			#if CANCELA_NFSE_PRESTADOR_INCLUI_CODIGO_CANCELAMENTO
			dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = "E506";
			#endif
			return dest;
		}

		public string ConverteConsultarNfseResposta(string respPref, BeltaroConsultarNfseEnvio envio)
		{
			string dest = "";
			try
			{
				XmlDocument doc = new XmlDocument();
				XmlNodeList resposta = null;
				XmlNodeList emissao = null;
				XmlNodeList numero = null;
				XmlNodeList codVerificacao = null;
				XmlNodeList identificacaorps = null;
				string numeroRPS="";
				doc.LoadXml(respPref);
				emissao = doc.GetElementsByTagName("DataEmissao", "*");
				numero = doc.GetElementsByTagName("Numero", "*");
				codVerificacao = doc.GetElementsByTagName("CodigoVerificacao", "*");
				identificacaorps = doc.GetElementsByTagName("IdentificacaoRps", "*");
				foreach (XmlNode id in identificacaorps)
				{
					numeroRPS = id.ChildNodes.Item(0).InnerText;
				}
				string mensagens = "";
				if (numero != null && numero.Count > 0)
				{
					// Consulta NFSE Faixa semelhante a NFSE Rps agora 
					dest = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<ListaNfse>" +
						"<CompNfse>" +
						"<Nfse>" +
						"<InfNfse>" +
						"<Numero>" + numero[0].InnerText + "</Numero>" +
						"<CodigoVerificacao>" + codVerificacao[0].InnerText + "</CodigoVerificacao>" +
						"<DataEmissao>" + emissao[0].InnerText + "</DataEmissao>" +
						"<DeclaracaoPrestacaoServico>" +
						"<InfDeclaracaoPrestacaoServico>" +
						"<Rps>" +
						"<IdentificacaoRps>" +
						"<Numero>"+numeroRPS+"</Numero>" +
						"<Serie>E</Serie>" +
						"<Tipo>1</Tipo>" +
						"</IdentificacaoRps>" +
						"<DataEmissao>" + emissao[0].InnerText + "</DataEmissao>" +
						"<Status>1</Status>" +
						"</Rps>" +
						"<Competencia>" + emissao[0].InnerText + "</Competencia>" +
						"</InfDeclaracaoPrestacaoServico>" +
						"</DeclaracaoPrestacaoServico>" +
						"</InfNfse>" +
						"</Nfse>" +
						"</CompNfse>" +
						"</ListaNfse>" +
						"</ConsultarNfseFaixaResposta>";
				}
				else
				{
					if ( resposta == null || resposta.Count == 0 ) {
						resposta = doc.GetElementsByTagName("MensagemRetorno", "*");
						if ( resposta.Count == 0 ) {
							Log.WriteLine("Passou aqui 1");
							mensagens = "<MensagemRetorno><Codigo>E999</Codigo>" +
								"<Mensagem>Resposta da Prefeitura retornada vazia</Mensagem>" +
								"<Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao>" +
								"</MensagemRetorno>";
						}
						XmlNodeList codigos = doc.GetElementsByTagName("Codigo", "*");
						XmlNodeList textosMensagem = doc.GetElementsByTagName("Mensagem", "*");
						for (int i = 0; i < codigos.Count; i++){
							XmlElement correcao = codigos[i].ParentNode["Correcao", codigos[i].NamespaceURI];
	                        mensagens = mensagens +
	                           "<MensagemRetorno>" +
	                           "<Codigo>" + codigos[i].InnerText + "</Codigo>" +
	                           "<Mensagem>" + System.Security.SecurityElement.Escape(textosMensagem[i].InnerText) + "</Mensagem>"+
	                           (correcao != null ? "<Correcao>" + System.Security.SecurityElement.Escape(correcao.InnerText) + "</Correcao>" : "") +
	                           "</MensagemRetorno>";
							Log.WriteLine("RESP " + mensagens);
						}
					} else {
						mensagens = "<MensagemRetorno><Codigo>E999</Codigo>" +
							"<Mensagem>Lote ainda não processado.</Mensagem>" +
							"<Correcao>Realize a Consulta do Lote mais tarde!</Correcao>" +
							"</MensagemRetorno>";
					}
					dest = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<ListaMensagemRetorno>" + mensagens + "</ListaMensagemRetorno>" +
						"</ConsultarNfseFaixaResposta>";
				}
			}
			catch (System.Exception ex){
				Log.WriteLine("Nota com erro 2: catch " + ex.Message);
				dest = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
					"<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
					"<Mensagem>Erro de exceção no plugin_thema2</Mensagem>" +
					"<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>"+
					"</MensagemRetorno></ListaMensagemRetorno>" +
					"</ConsultarNfseFaixaResposta>";
			}
			return dest;
		}
		
		public string ConverteCancelarNfseResposta(string orig, BeltaroCancelarNfseEnvio envio)
		{
			// Retorno diferente
			// Resposta dos serviços de cancelamento de NFS-e:
			string dest = "";
			try
			{
				XmlDocument doc = new XmlDocument();
				XmlNodeList resposta = null;
				doc.LoadXml(orig);
				XmlNodeList dataHora = doc.GetElementsByTagName("DataHoraCancelamento", "*");
				string dh = dataHora.Count > 0 ? dataHora[0].InnerText : null;
				// Se houve cancelamento
				if ( (dh != null) && !dh.Equals(""))
				{
					dest = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
						"<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						MontaRetCancelamento(orig, envio) +
						"</CancelarNfseResposta>";
				}
				else
				{
					// Erro
					// Lista mensagens de retorno e as concatena
					string mensagens = "";
					resposta = doc.GetElementsByTagName("MensagemRetorno", "*");
					foreach (XmlNode n in resposta)
					{
						mensagens += "" +
                           "<MensagemRetorno>" +
                           "<Codigo>" + n.ChildNodes.Item(0).InnerText + "</Codigo>" +
                           "<Mensagem>" + System.Security.SecurityElement.Escape(n.ChildNodes.Item(1).InnerText) + "</Mensagem>" +
                           "</MensagemRetorno>";
					}
					// Monta resposta
					dest = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<ListaMensagemRetorno>" +
						mensagens +
						"</ListaMensagemRetorno>" +
						"</CancelarNfseResposta>";
				}
			}
			catch
			{
				// Falhou aqui
				Log.WriteLine("Nota com erro 2: catch");
				dest = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
					"<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
					"<Mensagem>Erro de exceção no plugin_thema2</Mensagem>" +
					"<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>"+
					"</MensagemRetorno></ListaMensagemRetorno>" +
					"</CancelarNfseResposta>";
			}
			return dest;
		}

        // Talvez nunca serão utilizados.
        private void ConverteListaMensagemRetorno(nfse_thema2.ListaMensagemRetorno orig,
                                                 nfsetipos.ListaMensagemRetorno dest)
		{
            if ((orig.MensagemRetorno == null) || (orig.MensagemRetorno.Length == 0)) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
		}
		
		// Talvez nunca serão utilizados.
		private void ConverteNfse(nfse_thema2.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
		{
			nfseDest.Id = nfseOrig.id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;
            if (nfseOrig.Servico != null && nfseOrig.Servico.Valores != null) {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos -
                        (nfseOrig.Servico.Valores.ValorPisSpecified ? nfseOrig.Servico.Valores.ValorPis : 0) -
                        (nfseOrig.Servico.Valores.ValorCofinsSpecified ? nfseOrig.Servico.Valores.ValorCofins : 0) -
                        (nfseOrig.Servico.Valores.ValorInssSpecified ? nfseOrig.Servico.Valores.ValorInss : 0) -
                        (nfseOrig.Servico.Valores.ValorIrSpecified ? nfseOrig.Servico.Valores.ValorIr : 0) -
                        (nfseOrig.Servico.Valores.ValorCsllSpecified ? nfseOrig.Servico.Valores.ValorCsll : 0);
            }
            nfseDest.ValorCreditoSpecified = false;
            if (nfseOrig.PrestadorServico != null)
                if (nfseOrig.PrestadorServico.Endereco != null) {
                    nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                    nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                    nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                    nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                    nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                    nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                    nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                    nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                    nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                    nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
                }
            if (nfseOrig.OrgaoGerador != null) {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }
            // Declaração de prest. de serviços
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico dps = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            dps.Rps = new nfsetipos.tcInfRps();
            if ((nfseOrig.IdentificacaoRps != null)) {
                dps.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dps.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                dps.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                dps.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }
            dps.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            dps.Rps.Status = 1;
            dps.Rps.RpsSubstituido = null;
            dps.Competencia = nfseOrig.Competencia;
            // Serviço
            dps.Servico = new nfsetipos.tcDadosServico();
            nfse_thema2.tcDadosServico servicoOrig = nfseOrig.Servico;
            nfsetipos.tcDadosServico servicoDest = dps.Servico;         
            if (servicoOrig.Valores != null)
            {
                dps.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_thema2.tcValores valoresOrig = servicoOrig.Valores;
                nfsetipos.tcValoresDeclaracaoServico valoresDest = servicoDest.Valores;
                valoresDest.ValorServicos = valoresOrig.ValorServicos;
                valoresDest.ValorDeducoesSpecified = false;
                valoresDest.ValorPisSpecified = false;
                valoresDest.ValorCofinsSpecified = false;
                valoresDest.ValorInssSpecified = false;
                valoresDest.ValorIrSpecified = false;
                valoresDest.ValorCsllSpecified = false;
                valoresDest.OutrasRetencoesSpecified = false;
                valoresDest.ValorIssSpecified = false;
                valoresDest.AliquotaSpecified = false;
                valoresDest.DescontoIncondicionadoSpecified = false;
                valoresDest.DescontoCondicionadoSpecified = false;
                servicoDest.IssRetido = servicoOrig.Valores.IssRetido;
            }
            servicoDest.ResponsavelRetencaoSpecified = false;
            servicoDest.ItemListaServico = servicoOrig.ItemListaServico;
            servicoDest.CodigoCnaeSpecified = servicoOrig.CodigoCnaeSpecified;
            servicoDest.CodigoCnae = servicoOrig.CodigoCnae;
            servicoDest.CodigoTributacaoMunicipio = servicoOrig.CodigoTributacaoMunicipio;
            servicoDest.Discriminacao = servicoOrig.Discriminacao;
            servicoDest.CodigoMunicipio = servicoOrig.CodigoMunicipio;
            servicoDest.CodigoPais = "1058";
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1:
                case 2:
                    servicoDest.ExigibilidadeISS = 1;
                    break;
                case 3: 
                    servicoDest.ExigibilidadeISS = 3;
                    break;
                case 4:
                    servicoDest.ExigibilidadeISS = 5;
                    break;
                case 5:
                    servicoDest.ExigibilidadeISS = 6;
                    break;
                case 6:
                    servicoDest.ExigibilidadeISS = 7;
                    break;
            }
            servicoDest.MunicipioIncidenciaSpecified = false;
            servicoDest.NumeroProcesso = null;

            // Prestador
            if (nfseOrig.PrestadorServico != null) {
                dps.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                dps.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                dps.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                dps.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj;
                dps.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }
            // Tomador
            if ( nfseOrig.TomadorServico != null ) {
                dps.Tomador = new nfsetipos.tcDadosTomador();
                dps.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                dps.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                dps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_thema2.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf);
                dps.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                dps.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                dps.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;
                if (nfseOrig.TomadorServico.Endereco != null) {
                    dps.Tomador.Endereco = new nfsetipos.tcEndereco();
                    dps.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    dps.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    dps.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    dps.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    dps.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CodigoMunicipioSpecified;
                    dps.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.CodigoMunicipio;
                    dps.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Uf;
                    dps.Tomador.Endereco.CodigoPaisSpecified = false;
                    dps.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString();
                }
                if (nfseOrig.TomadorServico.Contato != null) {
                    dps.Tomador.Contato = new nfsetipos.tcContato();
                    dps.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    dps.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }
            }
            // Intermediário
            if (nfseOrig.IntermediarioServico != null) {
                dps.Intermediario = new nfsetipos.tcDadosIntermediario();
                dps.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                dps.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                dps.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == nfse_thema2.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf);
                dps.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                dps.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                dps.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }
            dps.ConstrucaoCivil = null;
            dps.RegimeEspecialTributacaoSpecified = false;
            dps.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            dps.IncentivoFiscal = nfseOrig.IncentivadorCultural;
		}

        public string MontaRetCancelamento(string respPrefeitura,BeltaroCancelarNfseEnvio envio)
        {
            string numeroNfse = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            string cpfCnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(respPrefeitura);
            string dataHora = doc.GetElementsByTagName("DataHoraCancelamento", "*")[0].InnerText;
            string retornoCancelamento = "<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + numeroNfse + "</Numero><CpfCnpj><Cnpj>" + cpfCnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + dataHora  + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";
            return retornoCancelamento;
        }
	}
}
