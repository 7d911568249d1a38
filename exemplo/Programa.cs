// O papel do integrador de NFS-e, no mais curto: cria o plugin_thema2 como IPluginSolucao, lê o pedido
// (o envelope Beltaro da operação, como o XmlSerializer o lê), carrega o certificado e imprime a resposta.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using plugins;

namespace exemplo
{
	public static class Programa
	{
		/// <summary>
		/// Exit code 0 follows a printed answer. Exit code 1 follows the usage text or any
		/// exception message, so a script can test the result.
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("Uso: exemplo versao | urls | <operacao> <url> <pedido.xml> [tentativas intervalo] [certificado.pfx senha]\n" +
				                  "operacao: enviar, enviar-sincrono (com tentativas e intervalo), consultar-lote, consultar-rps, consultar-nfse, cancelar");
				return 1;
			}
			IPluginSolucao plugin = new plugin_thema2();
			string resposta = "";
			try
			{
				if (args[0] == "versao")
				{
					plugin.Versao(ref resposta);
				}
				else if (args[0] == "urls")
				{
					string homologacao = "";
					plugin.RetornaURLs(ref resposta, ref homologacao);
					resposta = "producao: " + resposta + "\nhomologacao: " + homologacao;
				}
				else
				{
					// If an operation is given without a url or a request file, these indexes
					// throw IndexOutOfRangeException. The catch below prints that message and
					// returns 1.
					string url = args[1];
					// The pfx path and its password come right after the request file, or two
					// places later when the retry count and interval are present. For example,
					// "enviar url p.xml c.pfx s" has 5 arguments; 5 > 4, so args[3] and args[4]
					// are used, while the synchronous form needs 7 arguments. With fewer, such as
					// a pfx given without its password, the plugin gets a null certificate.
					int posicao = args[0] == "enviar-sincrono" ? 5 : 3;
					// The certificate is opened before the operation name is checked. So a bad pfx
					// path or password fails even when the operation is unknown.
					X509Certificate2 certificado = args.Length > posicao + 1 ? new X509Certificate2(args[posicao], args[posicao + 1]) : null;
					switch (args[0])
					{
						case "enviar":
							plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), url, certificado, ref resposta);
							break;
						case "enviar-sincrono":
							plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), url, certificado,
							                                    int.Parse(args[3]), int.Parse(args[4]), ref resposta);
							break;
						case "consultar-lote":
							plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[2]), url, certificado, ref resposta);
							break;
						case "consultar-rps":
							plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[2]), url, certificado, ref resposta);
							break;
						case "consultar-nfse":
							plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[2]), url, certificado, ref resposta);
							break;
						case "cancelar":
							plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[2]), url, certificado, ref resposta);
							break;
						default:
							throw new ArgumentException("Operação desconhecida: " + args[0]);
					}
				}
				Console.WriteLine(resposta);
				return 0;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}
		}

		/// <summary>
		/// Deserializes the whole file as T. The envelope types have no XmlRoot, so the root must
		/// be the envelope class name with no namespace; otherwise Deserialize throws and Main
		/// reports it like any other error.
		/// </summary>
		private static T Le<T>(string arquivo)
		{
			using (FileStream stream = File.OpenRead(arquivo))
			{
				return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
			}
		}
	}
}
