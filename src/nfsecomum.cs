// Código comum do integrador de NFS-e que os plugins usam: a interface, o log, a assinatura, a validação e os envelopes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using nfsetipos;

namespace nfsecomum
{
	// O que o integrador chama em cada plugin de prefeitura
	public interface IPluginSolucao
	{
		/// <summary>
		/// Each method returns its result through the ref strings, not a return value. The caller
		/// reads them after the call, as Programa does with resposta.
		/// </summary>
		void Versao(ref string versao);
		void RetornaURLs(ref string producao, ref string homologacao);
		void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		/// <summary>
		/// tentativas and intervalo are passed through unchanged. Programa parses them from the
		/// fourth and fifth arguments.
		/// </summary>
		void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado,
		                                  int tentativas, int intervalo, ref string resposta);
		void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
	}

	// Log do integrador: integrador.log na pasta do programa
	public static class Log
	{
		/// <summary>
		/// A single lock object shared by every caller in the process, so two threads never append
		/// at the same moment. Writes from other processes to the same file are not coordinated by
		/// it.
		/// </summary>
		private static readonly object trava = new object();

		public static void WriteLine(string linha)
		{
			lock (trava)
			{
				// The file is opened, appended to and closed on every call. The timestamp uses
				// local time.
				File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integrador.log"),
				                   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
			}
		}
	}

	public static class AssinadorXml
	{
		// Assina cada elemento "tag" pelo seu atributo de identificação e coloca a assinatura no elemento pai
		public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagPai, ref XmlDocument documento)
		{
			// The matches are copied first because the list from GetElementsByTagName is live. The
			// signatures appended below change the document while the loop runs.
			List<XmlElement> elementos = new List<XmlElement>();
			// The "*" namespace argument matches the tag's local name in any namespace.
			foreach (XmlElement elemento in documento.GetElementsByTagName(tag, "*"))
			{
				elementos.Add(elemento);
			}
			foreach (XmlElement elemento in elementos)
			{
				SignedXml assinatura = new SignedXml(documento);
				assinatura.SigningKey = certificado.GetRSAPrivateKey();
				// SignedXml resolves the "#value" reference against an attribute named Id, id or
				// ID, so atributoId has to be one of those. The value is read separately from each
				// element.
				Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
				// The enveloped transform keeps the signature being built out of its own digest.
				// C14N then canonicalizes the element without comments.
				referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
				referencia.AddTransform(new XmlDsigC14NTransform());
				assinatura.AddReference(referencia);
				assinatura.KeyInfo = new KeyInfo();
				assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
				assinatura.ComputeSignature();
				// Each signature goes into the element's parent after its existing children, and
				// its digest is fixed at ComputeSignature. So inner tags must be signed before the
				// tags that contain them, InfRps before LoteRps for example; otherwise a later
				// Signature inside an already-signed element breaks that element's digest.
				elemento.ParentNode.AppendChild(documento.ImportNode(assinatura.GetXml(), true));
			}
		}
	}

	public static class ValidadorXml
	{
		// Valida o documento com o esquema que fica ao lado da dll do plugin; um erro vai ao log e interrompe o envio
		public static void ValidaXML(string ns, string arquivoXsd, XmlDocument documento)
		{
			// CodeBase is where the assembly was loaded from, so the xsd is looked up beside the
			// dll and not in the current directory.
			string pasta = Path.GetDirectoryName(new Uri(typeof(ValidadorXml).Assembly.CodeBase).LocalPath);
			// The schema is added to this document's own set on each call. ns must be the
			// namespace of the elements being validated, or they are not checked against this xsd.
			documento.Schemas.Add(ns, Path.Combine(pasta, arquivoXsd));
			// Warnings are only logged. The first error is logged and then thrown out of Validate,
			// so the caller gets XmlSchemaValidationException and any later errors are not
			// reported.
			documento.Validate(delegate(object sender, ValidationEventArgs e)
			{
				Log.WriteLine("Validação " + arquivoXsd + ": " + e.Message);
				if (e.Severity == XmlSeverityType.Error)
				{
					throw new XmlSchemaValidationException("XML inválido conforme " + arquivoXsd + ": " + e.Message, e.Exception);
				}
			});
		}
	}

	public static class Rotinas
	{
		/// <summary>
		/// Returns a fixed response built as a string in the 2.01 namespace, with code E999 and
		/// text asking the caller to query the lot later.
		/// </summary>
		public static string LoteNaoProcessado()
		{
			return "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
				"<Situacao>2</Situacao>" +
				"<ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo>" +
				"<Mensagem>Lote ainda não processado.</Mensagem>" +
				"<Correcao>Realize a Consulta do Lote mais tarde!</Correcao>" +
				"</MensagemRetorno></ListaMensagemRetorno>" +
				"</ConsultarLoteRpsResposta>";
		}
	}

	// Envelopes que o integrador entrega aos plugins
	public class BeltaroEnviarLoteRpsEnvio
	{
		/// <summary>
		/// The inner request keeps the 2.01 namespace. The envelope root, named after the class
		/// because it has no XmlRoot, and ComplementoLote have no namespace. An input file must
		/// match this layout: BeltaroEnviarLoteRpsEnvio unqualified, with EnviarLoteRpsEnvio in the
		/// 2.01 namespace inside it.
		/// </summary>
		[XmlElement(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
		public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
		public ComplementoLote ComplementoLote;
	}

	public class ComplementoLote
	{
		[XmlElement(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
		public tcDadosPrestador DadosPrestador;
	}

	public class BeltaroConsultarLoteRpsEnvio
	{
		[XmlElement(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
		public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
	}

	public class BeltaroConsultarNfseRpsEnvio
	{
		[XmlElement(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
		public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
	}

	public class BeltaroConsultarNfseEnvio
	{
		/// <summary>
		/// The NFS-e query envelope carries the range request ConsultarNfseFaixaEnvio, under that
		/// same element name.
		/// </summary>
		[XmlElement(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
		public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
	}

	public class BeltaroCancelarNfseEnvio
	{
		[XmlElement(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
		public CancelarNfseEnvio CancelarNfseEnvio;
	}
}
