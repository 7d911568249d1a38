// Proxies SOAP do serviço de NFS-e Thema (document/literal), como o wsdl.exe os gera.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace proxy_thema2_rec
{
	/// <summary>
	/// No constructor here sets Url. The caller must assign Url, and ClientCertificates when the
	/// endpoint asks for one, before calling; each of the three proxy classes has its own Url.
	/// </summary>
	[WebServiceBinding(Name = "NFSEremessaSoap11Binding", Namespace = "http://server.nfse.thema.inf.br")]
	public class NFSEremessa : SoapHttpClientProtocol
	{
		/// <summary>
		/// This uses document/literal wrapped. Invoke sends a recepcionarLoteRpsLimitado element in
		/// the service namespace, containing one xml element whose text is the whole request XML
		/// escaped as a string, with SOAPAction urn:recepcionarLoteRpsLimitado.
		/// </summary>
		[SoapDocumentMethod("urn:recepcionarLoteRpsLimitado", RequestNamespace = "http://server.nfse.thema.inf.br", ResponseNamespace = "http://server.nfse.thema.inf.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("return", IsNullable = true)]
		public string recepcionarLoteRpsLimitado([XmlElement(IsNullable = true)] string xml)
		{
			// The name passed to Invoke must equal this method's name, because Invoke finds the
			// SOAP attributes by method name. A SOAP fault returned by the server is raised from
			// Invoke as a SoapException.
			object[] resultados = this.Invoke("recepcionarLoteRpsLimitado", new object[] { xml });
			// resultados[0] is the text of the return element, which holds the response XML as one
			// string. A nil return gives null.
			return (string)resultados[0];
		}
	}
}

namespace proxy_thema2_con
{
	[WebServiceBinding(Name = "NFSEconsultaSoap11Binding", Namespace = "http://server.nfse.thema.inf.br")]
	public class NFSEconsulta : SoapHttpClientProtocol
	{
		/// <summary>
		/// Each method of this class has the same shape as recepcionarLoteRpsLimitado: one XML
		/// string in, one XML string out, each with its own SOAPAction.
		/// </summary>
		[SoapDocumentMethod("urn:consultarSituacaoLoteRps", RequestNamespace = "http://server.nfse.thema.inf.br", ResponseNamespace = "http://server.nfse.thema.inf.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("return", IsNullable = true)]
		public string consultarSituacaoLoteRps([XmlElement(IsNullable = true)] string xml)
		{
			object[] resultados = this.Invoke("consultarSituacaoLoteRps", new object[] { xml });
			return (string)resultados[0];
		}

		[SoapDocumentMethod("urn:consultarLoteRps", RequestNamespace = "http://server.nfse.thema.inf.br", ResponseNamespace = "http://server.nfse.thema.inf.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("return", IsNullable = true)]
		public string consultarLoteRps([XmlElement(IsNullable = true)] string xml)
		{
			object[] resultados = this.Invoke("consultarLoteRps", new object[] { xml });
			return (string)resultados[0];
		}

		[SoapDocumentMethod("urn:consultarNfsePorRps", RequestNamespace = "http://server.nfse.thema.inf.br", ResponseNamespace = "http://server.nfse.thema.inf.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("return", IsNullable = true)]
		public string consultarNfsePorRps([XmlElement(IsNullable = true)] string xml)
		{
			object[] resultados = this.Invoke("consultarNfsePorRps", new object[] { xml });
			return (string)resultados[0];
		}

		[SoapDocumentMethod("urn:consultarNfse", RequestNamespace = "http://server.nfse.thema.inf.br", ResponseNamespace = "http://server.nfse.thema.inf.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("return", IsNullable = true)]
		public string consultarNfse([XmlElement(IsNullable = true)] string xml)
		{
			object[] resultados = this.Invoke("consultarNfse", new object[] { xml });
			return (string)resultados[0];
		}
	}
}

namespace proxy_thema2_can
{
	/// <summary>
	/// Cancellation has its own binding and class, so it needs its own Url.
	/// </summary>
	[WebServiceBinding(Name = "NFSEcancelamentoSoap11Binding", Namespace = "http://server.nfse.thema.inf.br")]
	public class NFSEcancelamento : SoapHttpClientProtocol
	{
		[SoapDocumentMethod("urn:cancelarNfse", RequestNamespace = "http://server.nfse.thema.inf.br", ResponseNamespace = "http://server.nfse.thema.inf.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		[return: XmlElement("return", IsNullable = true)]
		public string cancelarNfse([XmlElement(IsNullable = true)] string xml)
		{
			object[] resultados = this.Invoke("cancelarNfse", new object[] { xml });
			return (string)resultados[0];
		}
	}
}
