// STAND-IN do serviço de NFS-e Thema da prefeitura de Gaspar SC (NFSEremessa, NFSEconsulta, NFSEcancelamento).
// O servidor da prefeitura não se tem aqui: este programa faz o seu trabalho nesta máquina, com o estado em memória,
// respondendo o envelope SOAP 1.1 dos proxies de src/proxy_thema2.cs com as mensagens do ABRASF 1.0.
// Uso: mono servidor_thema.exe http://localhost:PORTA/nfse/services/
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace servidor_thema
{
	public class ServidorThema
	{
		private const string NS = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd";
		private const string NS_SERVICO = "http://server.nfse.thema.inf.br";
		private const string CODIGO_MUNICIPIO = "4205902"; // Gaspar SC

		private class Lote
		{
			public string Protocolo, NumeroLote, Cnpj, Mensagens;
			public List<Nfse> Notas = new List<Nfse>();
		}

		private class Nfse
		{
			public string Numero, Cnpj, Rps;
			public XmlElement CompNfse;
			public bool Cancelada;
		}

		private readonly HttpListener ouvinte = new HttpListener();
		private readonly XmlDocument notasXml = new XmlDocument();
		private readonly List<Lote> lotes = new List<Lote>();
		private readonly List<Nfse> notas = new List<Nfse>();
		private int ultimoProtocolo, ultimaNfse;

		public static void Main(string[] args)
		{
			string prefixo = args.Length > 0 ? args[0] : "http://localhost:8080/nfse/services/";
			new ServidorThema(prefixo).Inicia();
			Console.WriteLine("Serviço Thema (stand-in) atendendo em " + prefixo);
			Thread.Sleep(Timeout.Infinite);
		}

		public ServidorThema(string prefixo)
		{
			ouvinte.Prefixes.Add(prefixo);
		}

		public void Inicia()
		{
			ouvinte.Start();
			Thread atendimento = new Thread(Atende);
			atendimento.IsBackground = true;
			atendimento.Start();
		}

		public void Para()
		{
			ouvinte.Close();
		}

		private void Atende()
		{
			while (true)
			{
				HttpListenerContext contexto;
				try
				{
					contexto = ouvinte.GetContext();
				}
				catch (Exception)
				{
					return; // ouvinte fechado
				}
				string corpo;
				try
				{
					XmlDocument envelope = new XmlDocument();
					envelope.Load(contexto.Request.InputStream);
					XmlElement corpoSoap = (XmlElement)envelope.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0];
					XmlElement operacao = (XmlElement)corpoSoap.GetElementsByTagName("*")[0];
					string resposta;
					lock (lotes)
					{
						resposta = Executa(operacao.LocalName, operacao.InnerText);
					}
					corpo = "<ns:" + operacao.LocalName + "Response xmlns:ns=\"" + NS_SERVICO + "\"><ns:return>" +
						SecurityElement.Escape(resposta) + "</ns:return></ns:" + operacao.LocalName + "Response>";
				}
				catch (Exception ex)
				{
					contexto.Response.StatusCode = 500;
					corpo = "<soapenv:Fault><faultcode>soapenv:Server</faultcode><faultstring>" +
						SecurityElement.Escape(ex.Message) + "</faultstring></soapenv:Fault>";
				}
				byte[] bytes = new UTF8Encoding(false).GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
					"<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>" +
					corpo + "</soapenv:Body></soapenv:Envelope>");
				contexto.Response.ContentType = "text/xml; charset=utf-8";
				contexto.Response.ContentLength64 = bytes.Length;
				contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
				contexto.Response.Close();
			}
		}

		protected virtual string Executa(string operacao, string xml)
		{
			string raiz;
			switch (operacao)
			{
				case "recepcionarLoteRpsLimitado": raiz = "EnviarLoteRpsResposta"; break;
				case "consultarSituacaoLoteRps": raiz = "ConsultarSituacaoLoteRpsResposta"; break;
				case "consultarLoteRps": raiz = "ConsultarLoteRpsResposta"; break;
				case "consultarNfsePorRps": raiz = "ConsultarNfseRpsResposta"; break;
				case "consultarNfse": raiz = "ConsultarNfseResposta"; break;
				case "cancelarNfse": raiz = "CancelarNfseResposta"; break;
				default: throw new ArgumentException("Operação desconhecida: " + operacao);
			}
			XmlDocument pedido = new XmlDocument();
			try
			{
				pedido.LoadXml(xml);
			}
			catch (XmlException ex)
			{
				return Erro(raiz, Mensagem("E160", "XML mal formado: " + ex.Message, "Envie um XML bem formado."));
			}
			string cnpj = Valor(pedido, "//n:Prestador/n:Cnpj");
			if (operacao == "recepcionarLoteRpsLimitado")
			{
				return RecebeLote(pedido, raiz);
			}
			if (operacao == "consultarNfsePorRps" || operacao == "consultarNfse")
			{
				string numero = Valor(pedido, "//n:NumeroNfse");
				XmlElement identificacao = (XmlElement)Nos(pedido, "//n:IdentificacaoRps")[0];
				string rps = identificacao == null ? null : Chave(cnpj, identificacao);
				string lista = "";
				foreach (Nfse nota in notas)
				{
					if (operacao == "consultarNfsePorRps" ? nota.Rps == rps : nota.Cnpj == cnpj && (numero == null || nota.Numero == numero))
						lista += nota.CompNfse.OuterXml;
				}
				if (lista == "")
					return Erro(raiz, Mensagem("E78", "NFS-e não encontrada.", "Confira o prestador e a identificação da NFS-e ou do RPS."));
				return "<" + raiz + " xmlns=\"" + NS + "\">" + (operacao == "consultarNfse" ? "<ListaNfse>" + lista + "</ListaNfse>" : lista) + "</" + raiz + ">";
			}
			if (operacao == "cancelarNfse")
			{
				return Cancela(pedido, raiz);
			}
			string protocolo = Valor(pedido, "//n:Protocolo");
			Lote lote = lotes.Find(delegate(Lote l) { return l.Protocolo == protocolo && l.Cnpj == cnpj; });
			if (lote == null)
				return Erro(raiz, Mensagem("E86", "Protocolo " + protocolo + " não encontrado para o prestador.", "Informe o protocolo recebido no envio do lote."));
			// Lots are processed as they are received, so Situacao is only 3 or 4 in this stub.
			// ABRASF 1.0 also defines 1 (not received) and 2 (not yet processed).
			if (operacao == "consultarSituacaoLoteRps")
				return "<" + raiz + " xmlns=\"" + NS + "\"><NumeroLote>" + lote.NumeroLote + "</NumeroLote><Situacao>" +
					(lote.Mensagens == null ? "4" : "3") + "</Situacao></" + raiz + ">";
			if (lote.Mensagens != null)
				return Erro(raiz, lote.Mensagens);
			string nfses = "";
			foreach (Nfse nota in lote.Notas)
				nfses += nota.CompNfse.OuterXml;
			return "<" + raiz + " xmlns=\"" + NS + "\"><ListaNfse>" + nfses + "</ListaNfse></" + raiz + ">";
		}

		// Recebe o lote, confere as assinaturas e a quantidade e o processa: sem erro, cada RPS vira uma NFS-e
		private string RecebeLote(XmlDocument pedido, string raiz)
		{
			if (!AssinaturasConferem(pedido))
				return Erro(raiz, Mensagem("E1", "Assinatura digital ausente ou inválida.", "Assine o lote e cada RPS com o certificado da empresa."));
			XmlNodeList rps = Nos(pedido, "//n:LoteRps/n:ListaRps/n:Rps/n:InfRps");
			if (Valor(pedido, "//n:LoteRps/n:QuantidadeRps") != rps.Count.ToString())
				return Erro(raiz, Mensagem("E69", "QuantidadeRps difere do número de RPS do lote.", "Informe em QuantidadeRps o número de RPS do lote."));
			Lote lote = new Lote();
			lote.Protocolo = (++ultimoProtocolo).ToString();
			lote.NumeroLote = Valor(pedido, "//n:LoteRps/n:NumeroLote");
			lote.Cnpj = Valor(pedido, "//n:LoteRps/n:Cnpj");
			List<string> chaves = new List<string>();
			foreach (XmlElement inf in rps)
			{
				string chave = Chave(Valor(inf, "n:Prestador/n:Cnpj"), (XmlElement)Nos(inf, "n:IdentificacaoRps")[0]);
				if (chaves.Contains(chave) || notas.Exists(delegate(Nfse n) { return n.Rps == chave; }))
					lote.Mensagens += Mensagem("E10", "RPS " + Valor(inf, "n:IdentificacaoRps/n:Numero") + " série " +
						Valor(inf, "n:IdentificacaoRps/n:Serie") + " já informado.", "Informe um RPS que ainda não gerou NFS-e.");
				chaves.Add(chave);
			}
			if (lote.Mensagens == null)
			{
				for (int i = 0; i < rps.Count; i++)
					lote.Notas.Add(EmiteNfse((XmlElement)rps[i], chaves[i]));
				notas.AddRange(lote.Notas);
			}
			lotes.Add(lote);
			return "<" + raiz + " xmlns=\"" + NS + "\"><NumeroLote>" + lote.NumeroLote + "</NumeroLote><DataRecebimento>" +
				Agora() + "</DataRecebimento><Protocolo>" + lote.Protocolo + "</Protocolo></" + raiz + ">";
		}

		// CompNfse/Nfse/InfNfse na ordem do ABRASF 1.0, com os dados do RPS
		private Nfse EmiteNfse(XmlElement inf, string chave)
		{
			Nfse nota = new Nfse();
			nota.Numero = (++ultimaNfse).ToString();
			nota.Cnpj = Valor(inf, "n:Prestador/n:Cnpj");
			nota.Rps = chave;
			nota.CompNfse = notasXml.CreateElement("CompNfse", NS);
			XmlElement info = Adiciona(Adiciona(nota.CompNfse, "Nfse", null), "InfNfse", null);
			Adiciona(info, "Numero", nota.Numero);
			Adiciona(info, "CodigoVerificacao", Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper());
			Adiciona(info, "DataEmissao", Agora());
			Copia(info, inf, "IdentificacaoRps", "IdentificacaoRps");
			Adiciona(info, "DataEmissaoRps", Valor(inf, "n:DataEmissao").Substring(0, 10));
			foreach (string nome in new string[] { "NaturezaOperacao", "RegimeEspecialTributacao", "OptanteSimplesNacional", "IncentivadorCultural" })
				Copia(info, inf, nome, nome);
			Adiciona(info, "Competencia", Valor(inf, "n:DataEmissao"));
			Copia(info, inf, "Servico", "Servico");
			Copia(Adiciona(info, "PrestadorServico", null), inf, "Prestador", "IdentificacaoPrestador");
			Copia(info, inf, "Tomador", "TomadorServico");
			Copia(info, inf, "IntermediarioServico", "IntermediarioServico");
			XmlElement orgao = Adiciona(info, "OrgaoGerador", null);
			Adiciona(orgao, "CodigoMunicipio", CODIGO_MUNICIPIO);
			Adiciona(orgao, "Uf", "SC");
			return nota;
		}

		private string Cancela(XmlDocument pedido, string raiz)
		{
			if (!AssinaturasConferem(pedido))
				return Erro(raiz, Mensagem("E1", "Assinatura digital ausente ou inválida.", "Assine o pedido de cancelamento com o certificado da empresa."));
			string numero = Valor(pedido, "//n:IdentificacaoNfse/n:Numero");
			string cnpj = Valor(pedido, "//n:IdentificacaoNfse/n:Cnpj");
			Nfse nota = notas.Find(delegate(Nfse n) { return n.Numero == numero && n.Cnpj == cnpj; });
			if (nota == null)
				return Erro(raiz, Mensagem("E78", "NFS-e " + numero + " não encontrada.", "Confira o número da NFS-e e o CNPJ do prestador."));
			if (nota.Cancelada)
				return Erro(raiz, Mensagem("E79", "NFS-e " + numero + " já está cancelada.", "Não é preciso cancelá-la de novo."));
			nota.Cancelada = true;
			XmlElement confirmacao = Adiciona(Adiciona(nota.CompNfse, "NfseCancelamento", null), "Confirmacao", null);
			confirmacao.AppendChild(notasXml.ImportNode(Nos(pedido, "//n:Pedido")[0], true));
			Adiciona(confirmacao, "DataHoraCancelamento", Agora());
			return "<" + raiz + " xmlns=\"" + NS + "\"><Cancelamento>" + confirmacao.OuterXml + "</Cancelamento></" + raiz + ">";
		}

		// Confere cada assinatura xmldsig do documento com o certificado do seu KeyInfo
		private static bool AssinaturasConferem(XmlDocument documento)
		{
			XmlNodeList assinaturas = documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
			foreach (XmlElement assinatura in assinaturas)
			{
				SignedXml verificador = new SignedXml(documento);
				verificador.LoadXml(assinatura);
				if (!verificador.CheckSignature())
					return false;
			}
			return assinaturas.Count > 0;
		}

		private static string Chave(string cnpj, XmlElement identificacaoRps)
		{
			return cnpj + "|" + Valor(identificacaoRps, "n:Numero") + "|" + Valor(identificacaoRps, "n:Serie") + "|" + Valor(identificacaoRps, "n:Tipo");
		}

		private static XmlNodeList Nos(XmlNode no, string caminho)
		{
			XmlNamespaceManager nsm = new XmlNamespaceManager(new NameTable());
			nsm.AddNamespace("n", NS);
			return no.SelectNodes(caminho, nsm);
		}

		private static string Valor(XmlNode no, string caminho)
		{
			XmlNodeList achados = Nos(no, caminho);
			return achados.Count > 0 ? achados[0].InnerText : null;
		}

		private XmlElement Adiciona(XmlElement pai, string nome, string texto)
		{
			XmlElement elemento = notasXml.CreateElement(nome, NS);
			if (texto != null)
				elemento.InnerText = texto;
			return (XmlElement)pai.AppendChild(elemento);
		}

		// Copia o filho "nome" do RPS, com o seu conteúdo, para "novoNome" da NFS-e
		private void Copia(XmlElement destino, XmlElement origem, string nome, string novoNome)
		{
			XmlNodeList achados = Nos(origem, "n:" + nome);
			if (achados.Count == 0)
				return;
			XmlElement copia = Adiciona(destino, novoNome, null);
			foreach (XmlNode filho in achados[0].ChildNodes)
				copia.AppendChild(notasXml.ImportNode(filho, true));
		}

		private static string Mensagem(string codigo, string mensagem, string correcao)
		{
			return "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + SecurityElement.Escape(mensagem) +
				"</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
		}

		private static string Erro(string raiz, string mensagens)
		{
			return "<" + raiz + " xmlns=\"" + NS + "\"><ListaMensagemRetorno>" + mensagens + "</ListaMensagemRetorno></" + raiz + ">";
		}

		private static string Agora()
		{
			return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
		}
	}
}
