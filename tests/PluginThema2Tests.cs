/*
 * Drives plugin_thema2 end to end through its IPluginSolucao interface. Each test reads request
 * objects from XML files in the pedidos folder, sends them with the test certificate to a
 * ServidorThema listening on a free loopback port, and checks the plugin's ABRASF reply by XPath.
 * xUnit creates a new instance of the class for each test, so every test gets its own server, and
 * protocol and note numbers start again at 1. Where the server can't produce an error reply,
 * ServicoFixo starts a second server that answers each SOAP operation with fixed XML.
 * NotasNoServico skips the plugin and asks the server what it stored.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;
using servidor_thema;
using Xunit;

// Cada teste chama o plugin_thema2 como o integrador, com o certificado de teste, contra o stand-in do serviço Thema
public class PluginThema2Tests : IDisposable
{
	/// <summary>
	/// The test binaries' output folder, from which the certificate and the pedidos request files
	/// are read.
	/// </summary>
	private static readonly string pasta = AppDomain.CurrentDomain.BaseDirectory;
	private readonly IPluginSolucao plugin = new plugin_thema2();
	private readonly X509Certificate2 certificado = new X509Certificate2(Path.Combine(pasta, "certificado_teste.pfx"), "1234");
	private readonly ServidorThema servidor;
	/// <summary>
	/// Field initializers run before the constructor body, so the port is already chosen when the
	/// constructor starts the server on it.
	/// </summary>
	private readonly string url = UrlLivre();
	/// <summary>
	/// Set only when a test calls ServicoFixo; Dispose stops it only when it is present.
	/// </summary>
	private ServidorThema servicoFixo;
	// Mensagens de erro do ABRASF 1.0, a primeira sem a Correcao, que é opcional
	private const string ERROS = "<ListaMensagemRetorno xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\">" +
		"<MensagemRetorno><Codigo>E10</Codigo><Mensagem>RPS já informado.</Mensagem></MensagemRetorno>" +
		"<MensagemRetorno><Codigo>E11</Codigo><Mensagem>Número do RPS inválido.</Mensagem><Correcao>Informe o número do RPS.</Correcao></MensagemRetorno>" +
		"</ListaMensagemRetorno>";

	public PluginThema2Tests()
	{
		servidor = new ServidorThema(url);
		servidor.Inicia();
	}

	/// <summary>
	/// Runs after every test and stops the servers so their ports are released before the next
	/// instance picks new ones.
	/// </summary>
	public void Dispose()
	{
		servidor.Para();
		if (servicoFixo != null)
			servicoFixo.Para();
	}

	/// <summary>
	/// Binding to port 0 makes the OS pick a free port. Its number is read from LocalEndpoint, and
	/// the listener is stopped so ServidorThema can bind that port under the /nfse/services/ path.
	/// </summary>
	private static string UrlLivre()
	{
		TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
		livre.Start();
		string endereco = "http://localhost:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/nfse/services/";
		livre.Stop();
		return endereco;
	}

	// O stand-in com a resposta ABRASF 1.0 que o teste pede a cada operação SOAP (pares operação, resposta),
	// para as respostas de erro que o stand-in não dá
	private class ServidorComRespostas : ServidorThema
	{
		/// <summary>
		/// Alternating pairs: an operation name followed by the reply XML for that operation.
		/// </summary>
		private readonly string[] respostas;

		public ServidorComRespostas(string prefixo, string[] respostas) : base(prefixo)
		{
			this.respostas = respostas;
		}

		protected override string Executa(string operacao, string xml)
		{
			// IndexOf finds the operation name and the reply is the next element. With
			// {"consultarNfse", X}, operation consultarNfse gives index 0 + 1, so X is returned.
			// The request xml is ignored. An unknown operation gives -1 + 1 = 0, which returns the
			// first operation name itself.
			return respostas[Array.IndexOf(respostas, operacao) + 1];
		}
	}

	/// <summary>
	/// Returns the new server's address, which the test passes to a helper in place of url. The
	/// server is kept in servicoFixo so Dispose can stop it.
	/// </summary>
	private string ServicoFixo(params string[] respostas)
	{
		string endereco = UrlLivre();
		servicoFixo = new ServidorComRespostas(endereco, respostas);
		servicoFixo.Inicia();
		return endereco;
	}

	/// <summary>
	/// Each call deserializes a fresh object, so a test can change the request without affecting
	/// other reads of the same file.
	/// </summary>
	private static T Le<T>(string arquivo)
	{
		using (FileStream stream = File.OpenRead(Path.Combine(pasta, "pedidos", arquivo)))
		{
			return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
		}
	}

	private string Envia(BeltaroEnviarLoteRpsEnvio lote)
	{
		string resposta = "";
		// The plugin writes its converted reply into the ref argument, and the helper returns that
		// text.
		plugin.BeltaroEnviarLoteRps(lote, url, certificado, ref resposta);
		return resposta;
	}

	private string EnviaSincrono(string endereco)
	{
		string resposta = "";
		// Always sends lote.xml. Only the endpoint varies, so the same lot can go to the normal
		// server or to a fixed-reply one.
		plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"), endereco, certificado, 3, 0, ref resposta);
		return resposta;
	}

	private string ConsultaLote()
	{
		string resposta = "";
		plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>("consultar-lote.xml"), url, certificado, ref resposta);
		return resposta;
	}

	private string ConsultaRps(string numero)
	{
		BeltaroConsultarNfseRpsEnvio envio = Le<BeltaroConsultarNfseRpsEnvio>("consultar-rps.xml");
		// Overwrites the RPS number so one request file can ask for any RPS of the lot.
		envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numero;
		string resposta = "";
		plugin.BeltaroConsultarNfseRps(envio, url, certificado, ref resposta);
		return resposta;
	}

	private string ConsultaNfse(string numero, string endereco)
	{
		BeltaroConsultarNfseEnvio envio = Le<BeltaroConsultarNfseEnvio>("consultar-nfse.xml");
		// Only the initial number of the range is changed. The rest of the range comes from the
		// file.
		envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = numero;
		string resposta = "";
		plugin.BeltaroConsultarNfse(envio, endereco, certificado, ref resposta);
		return resposta;
	}

	private string Cancela()
	{
		string resposta = "";
		plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>("cancelar.xml"), url, certificado, ref resposta);
		return resposta;
	}

	/// <summary>
	/// Parses the reply and returns the InnerText of the first node matching the XPath. It returns
	/// null when nothing matches, which lets tests prove with Assert.Null that an element is
	/// absent.
	/// </summary>
	private static string Valor(string xml, string caminho)
	{
		XmlDocument documento = new XmlDocument();
		documento.LoadXml(xml);
		XmlNamespaceManager nsm = new XmlNamespaceManager(documento.NameTable);
		// The prefix is bound to a namespace different from the one the servers reply in (see
		// ERROS). Any match therefore reads the plugin's converted output, not the server's own
		// XML.
		nsm.AddNamespace("n", "http://www.abrasf.org.br/nfse.xsd");
		XmlNode no = documento.SelectSingleNode(caminho, nsm);
		return no == null ? null : no.InnerText;
	}

	// As NFS-e do lote como o serviço as guardou, com os valores que recebeu do plugin
	private XmlNodeList NotasNoServico(string protocolo)
	{
		// Calls consultarLoteRps on the NFSEconsulta endpoint through the SOAP proxy, with a
		// hand-built ABRASF 1.0 request for a fixed prestador CNPJ and the given protocol.
		proxy_thema2_con.NFSEconsulta consulta = new proxy_thema2_con.NFSEconsulta();
		consulta.Url = url + "NFSEconsulta";
		XmlDocument documento = new XmlDocument();
		documento.LoadXml(consulta.consultarLoteRps("<ConsultarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\">" +
			"<Prestador><Cnpj>12345678000195</Cnpj></Prestador><Protocolo>" + protocolo + "</Protocolo></ConsultarLoteRpsEnvio>"));
		// The "*" namespace matches InfNfse in any namespace. The list is in document order, which
		// the natureza test relies on to match RPS order.
		return documento.GetElementsByTagName("InfNfse", "*");
	}

	/// <summary>
	/// Returns -1 when the element is missing, so a test can assert that a value was not sent.
	/// Parsing with the invariant culture reads "42.5" the same way under any system culture.
	/// </summary>
	private static decimal Decimal(XmlNode infNfse, string nome)
	{
		XmlNodeList achados = ((XmlElement)infNfse).GetElementsByTagName(nome, "*");
		return achados.Count == 0 ? -1 : decimal.Parse(achados[0].InnerText, CultureInfo.InvariantCulture);
	}

	[Fact]
	public void VersaoEUrlsDoServico()
	{
		string versao = "", producao = "", homologacao = "";
		plugin.Versao(ref versao);
		plugin.RetornaURLs(ref producao, ref homologacao);
		// The plugin reports version "2" and fixed production and homologation base addresses.
		Assert.Equal("2", versao);
		Assert.Equal("http://nfse.gaspar.sc.gov.br/nfse/services/", producao);
		Assert.Equal("http://nfsehml.gaspar.sc.gov.br/nfse/services/", homologacao);
	}

	[Fact]
	public void EnviarLoteDevolveOProtocolo()
	{
		string resposta = Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));
		// The first lot on a new server gets protocol 1 and lot number 1.
		Assert.Equal("1", Valor(resposta, "/n:EnviarLoteRpsResposta/n:Protocolo"));
		Assert.Equal("1", Valor(resposta, "/n:EnviarLoteRpsResposta/n:NumeroLote"));
		// Um tomador sem endereço, que é opcional
		BeltaroEnviarLoteRpsEnvio semEndereco = Le<BeltaroEnviarLoteRpsEnvio>("lote.xml");
		// Clears the address of the second RPS. This second send gets protocol 2, which shows that
		// numbering continues within one server.
		semEndereco.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Tomador.Endereco = null;
		Assert.Equal("2", Valor(Envia(semEndereco), "/n:EnviarLoteRpsResposta/n:Protocolo"));
	}

	[Fact]
	public void EnviarSincronoEsperaANfse()
	{
		string resposta = EnviaSincrono(url);
		// Against the normal server the sync send returns Situacao 4 with the NFS-e, whose first
		// number is 1.
		Assert.Equal("4", Valor(resposta, "/n:ConsultarLoteRpsResposta/n:Situacao"));
		Assert.Equal("1", Valor(resposta, "//n:CompNfse/n:Nfse/n:InfNfse/n:Numero"));
		// A consulta da situação responde só com erros: voltam as mensagens da consulta do lote, cada uma com a sua Correcao
		resposta = EnviaSincrono(ServicoFixo(
			"recepcionarLoteRpsLimitado", "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"><NumeroLote>1</NumeroLote>" +
				"<DataRecebimento>2026-12-14T10:00:00</DataRecebimento><Protocolo>7</Protocolo></EnviarLoteRpsResposta>",
			"consultarSituacaoLoteRps", "<ConsultarSituacaoLoteRpsResposta>" + ERROS + "</ConsultarSituacaoLoteRpsResposta>",
			"consultarLoteRps", "<ConsultarLoteRpsResposta>" + ERROS + "</ConsultarLoteRpsResposta>"));
		// With only error lists from the server, the plugin reports Situacao 3. The messages keep
		// their order, and the first still has no Correcao.
		Assert.Equal("3", Valor(resposta, "/n:ConsultarLoteRpsResposta/n:Situacao"));
		Assert.Equal("E10", Valor(resposta, "//n:MensagemRetorno[1]/n:Codigo"));
		Assert.Null(Valor(resposta, "//n:MensagemRetorno[1]/n:Correcao"));
		Assert.Equal("Informe o número do RPS.", Valor(resposta, "//n:MensagemRetorno[2]/n:Correcao"));
	}

	[Fact]
	public void ConsultarLotePeloProtocolo()
	{
		Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));
		string resposta = ConsultaLote();
		Assert.Equal("1", Valor(resposta, "//n:InfNfse/n:Numero"));
		Assert.Equal("1", Valor(resposta, "//n:InfNfse//n:IdentificacaoRps/n:Numero"));
		// The verification code the server issued is nine characters long.
		Assert.Equal(9, Valor(resposta, "//n:InfNfse/n:CodigoVerificacao").Length);
	}

	[Fact]
	public void ConsultarNfsePorRps()
	{
		Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));
		// Asks for RPS 2, which became note 2 because the notes are numbered in lot order.
		string resposta = ConsultaRps("2");
		Assert.Equal("2", Valor(resposta, "/n:ConsultarNfseRpsResposta/n:CompNfse/n:Nfse/n:InfNfse/n:Numero"));
		Assert.Equal("2", Valor(resposta, "//n:IdentificacaoRps/n:Numero"));
	}

	[Fact]
	public void ConsultarNfsePelaFaixa()
	{
		Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));
		string resposta = ConsultaNfse("2", url);
		Assert.Equal("2", Valor(resposta, "/n:ConsultarNfseFaixaResposta/n:ListaNfse/n:CompNfse/n:Nfse/n:InfNfse/n:Numero"));
		// Mensagens de erro, uma sem Correcao
		resposta = ConsultaNfse("2", ServicoFixo("consultarNfse", "<ConsultarNfseResposta>" + ERROS + "</ConsultarNfseResposta>"));
		Assert.Equal("E10", Valor(resposta, "/n:ConsultarNfseFaixaResposta/n:ListaMensagemRetorno/n:MensagemRetorno[1]/n:Codigo"));
		Assert.Equal("Informe o número do RPS.", Valor(resposta, "//n:MensagemRetorno[2]/n:Correcao"));
	}

	[Fact]
	public void CancelarNfse()
	{
		Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));
		string resposta = Cancela();
		// The cancel request names note 1, which the lot sent just before created.
		Assert.Equal("1", Valor(resposta, "/n:CancelarNfseResposta/n:RetCancelamento//n:IdentificacaoNfse/n:Numero"));
		Assert.Equal("12345678000195", Valor(resposta, "//n:IdentificacaoNfse/n:CpfCnpj/n:Cnpj"));
	}

	[Fact]
	public void NaturezaOperacaoConformeTomadorIssRetidoEExterior()
	{
		// { município do tomador (0: sem tomador), IssRetido, tomador no exterior }
		int[][] casos = {
			new int[] { 4205902, 1, 0 }, new int[] { 4202404, 1, 0 }, new int[] { 4205902, 2, 0 }, new int[] { 4202404, 2, 0 },
			new int[] { 0, 1, 0 }, new int[] { 0, 2, 0 }, new int[] { 4202404, 1, 1 } };
		// Builds a lot of seven RPS, one per case, and expects the naturezas in case order. For
		// example, case 0 {4205902, 1, 0} gives 51, and case 4 (no tomador, IssRetido 1) gives 63.
		// MunicipioIncidencia is fixed, so only the three case values vary.
		BeltaroEnviarLoteRpsEnvio lote = Le<BeltaroEnviarLoteRpsEnvio>("lote.xml");
		lote.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = casos.Length;
		lote.EnviarLoteRpsEnvio.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[casos.Length];
		for (int i = 0; i < casos.Length; i++)
		{
			// Deserializes again on each pass so each array entry is its own object. Reusing one
			// object would leave every entry with the last case's values.
			tcInfDeclaracaoPrestacaoServico rps = Le<BeltaroEnviarLoteRpsEnvio>("lote.xml").EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico;
			rps.Rps.Id = "n" + i;
			// The Id and number are unique per entry, 10 to 16, so the server accepts every RPS.
			rps.Rps.IdentificacaoRps.Numero = (10 + i).ToString();
			rps.Servico.IssRetido = (sbyte)casos[i][1];
			rps.Servico.MunicipioIncidencia = 4202404;
			if (casos[i][0] == 0)
				rps.Tomador = null;
			else
				rps.Tomador.Endereco.CodigoMunicipio = casos[i][0];
			// Only the last case sets the exterior flag, and that case has a tomador, so Tomador
			// is not null here.
			if (casos[i][2] == 1)
				rps.Tomador.Endereco.Uf = "EX";
			lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico();
			lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = rps;
		}
		Envia(lote);
		string naturezas = "";
		// Protocol 1, because this is the first lot sent to this test's server.
		foreach (XmlElement nota in NotasNoServico("1"))
			naturezas += nota.GetElementsByTagName("NaturezaOperacao", "*")[0].InnerText + " ";
		// The trailing space comes from the concatenation above.
		Assert.Equal("51 61 52 62 63 64 79 ", naturezas);
	}

	[Fact]
	public void ValoresCalculadosComoOServicoRecebeu()
	{
		Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));
		XmlNodeList notas = NotasNoServico("1");
		// ISS retido: 1000 - 100 de deduções - 50 de desconto incondicionado; líquido sem ISS retido, PIS e desconto
		Assert.Equal(850m, Decimal(notas[0], "BaseCalculo"));
		Assert.Equal(0.05m, Decimal(notas[0], "Aliquota"));
		Assert.Equal(42.5m, Decimal(notas[0], "ValorIssRetido"));
		Assert.Equal(901m, Decimal(notas[0], "ValorLiquidoNfse"));
		// Sem retenção: não há ValorIssRetido
		Assert.Equal(200m, Decimal(notas[1], "BaseCalculo"));
		Assert.Equal(0.02m, Decimal(notas[1], "Aliquota"));
		// The second note has no retention, so ValorIssRetido is absent, Decimal returns -1, and
		// the liquid value equals the base of 200.
		Assert.Equal(-1, Decimal(notas[1], "ValorIssRetido"));
		Assert.Equal(200m, Decimal(notas[1], "ValorLiquidoNfse"));
	}

	[Fact]
	public void LoteForaDoEsquemaNaoEEnviado()
	{
		BeltaroEnviarLoteRpsEnvio lote = Le<BeltaroEnviarLoteRpsEnvio>("lote.xml");
		// This Serie value makes the lot fail schema validation, and the plugin throws before
		// sending it.
		lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = "SERIE1";
		Assert.Throws<XmlSchemaValidationException>(() => Envia(lote));
		// O serviço não recebeu nada: o próximo lote leva o primeiro protocolo
		Assert.Equal("1", Valor(Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml")), "//n:Protocolo"));
	}

	[Fact]
	public void RpsRepetidoDeixaOLoteProcessadoComErro()
	{
		// The sync send repeats the lot's RPS. The server rejects both RPS with E10, so the lot
		// ends in Situacao 3 without ListaNfse.
		Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));
		string resposta = EnviaSincrono(url);
		Assert.Equal("3", Valor(resposta, "/n:ConsultarLoteRpsResposta/n:Situacao"));
		Assert.Null(Valor(resposta, "//n:ListaNfse"));
		Assert.Equal("E10", Valor(resposta, "//n:MensagemRetorno[1]/n:Codigo"));
		Assert.Equal("E10", Valor(resposta, "//n:MensagemRetorno[2]/n:Codigo"));
	}

	[Fact]
	public void ProtocoloRpsENumeroDesconhecidos()
	{
		// Nothing was sent to this server, so all three queries find nothing and come back as the
		// E86 and E78 error lists, never as E999.
		string lote = ConsultaLote(), rps = ConsultaRps("1"), nfse = ConsultaNfse("1", url);
		Assert.Equal("3", Valor(lote, "/n:ConsultarLoteRpsResposta/n:Situacao"));
		Assert.Equal("E86", Valor(lote, "//n:ListaMensagemRetorno/n:MensagemRetorno/n:Codigo"));
		Assert.Equal("E78", Valor(rps, "/n:ConsultarNfseRpsResposta/n:ListaMensagemRetorno/n:MensagemRetorno/n:Codigo"));
		Assert.Equal("E78", Valor(nfse, "/n:ConsultarNfseFaixaResposta/n:ListaMensagemRetorno/n:MensagemRetorno/n:Codigo"));
		Assert.DoesNotContain("E999", lote + rps + nfse);
	}

	[Fact]
	public void CancelarDuasVezesERecusado()
	{
		Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));
		Cancela();
		// The second cancel of the same note returns E79 and no RetCancelamento.
		string resposta = Cancela();
		Assert.Equal("E79", Valor(resposta, "/n:CancelarNfseResposta/n:ListaMensagemRetorno/n:MensagemRetorno/n:Codigo"));
		Assert.Null(Valor(resposta, "//n:RetCancelamento"));
	}

	[Fact]
	public void RespostaQueNaoEXmlViraE99()
	{
		plugin_thema2 conversor = new plugin_thema2();
		string[] respostas = {
			conversor.ConverteConsultarLoteRpsResposta("<html>erro", null),
			conversor.ConverteConsultarNfseRpsResposta("<html>erro", null),
			conversor.ConverteConsultarNfseResposta("<html>erro", null),
			conversor.ConverteCancelarNfseResposta("<html>erro", null) };
		foreach (string resposta in respostas)
			Assert.Equal("E99", Valor(resposta, "/*/n:ListaMensagemRetorno/n:MensagemRetorno/n:Codigo"));
	}
}
