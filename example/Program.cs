/*
 * Runs one plug-in operation from the command line and prints the plug-in's reply. The first
 * argument names the operation, the second is an XML request file and the optional third is the
 * folder. Main creates plugin_tributos through the host interface and lets RetornaURLs settle the
 * folder. It then deserializes the request file into the request type of the chosen operation and
 * calls that operation with no certificate. The exit code is 1 for too few arguments or an unknown
 * operation, and 0 otherwise.
 */
using System;

namespace exemplo
{
    // Faz a parte do host pela linha de comando: cria o plug-in, lê o pedido, chama a operação e
    // mostra a resposta.
    class Program
    {
        static int Main(string[] args)
        {
            // Both the operation and the request file are required; the folder may be left out.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Uso: MONO_IOMAP=all mono example.exe <Operacao> <pedido.xml> [pasta]");
                return 1;
            }

            nfsecomum.IPluginSolucao lpPlugin = new plugins.plugin_tributos();
            string lsUrl = args.Length > 2 ? args[2] : "";
            string lsHomologacao = "";
            string lsResposta = "";

            // This must run before the switch: lsUrl is passed by ref and may be changed, and the
            // value left after this call is the one every operation receives.
            lpPlugin.RetornaURLs(ref lsUrl, ref lsHomologacao);

            switch (args[0])
            {
                case "EnviarLoteRps":
                    lpPlugin.BeltaroEnviarLoteRps(LePedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), lsUrl, null, ref lsResposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    // The 1 and 0 fill the interface's tentativas and intervalo parameters.
                    lpPlugin.BeltaroEnviarLoteRpsSincrono(LePedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), lsUrl, null, 1, 0, ref lsResposta);
                    break;
                case "ConsultarLoteRps":
                    lpPlugin.BeltaroConsultarLoteRps(LePedido<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), lsUrl, null, ref lsResposta);
                    break;
                case "ConsultarNfseRps":
                    lpPlugin.BeltaroConsultarNfseRps(LePedido<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), lsUrl, null, ref lsResposta);
                    break;
                case "ConsultarNfse":
                    lpPlugin.BeltaroConsultarNfse(LePedido<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), lsUrl, null, ref lsResposta);
                    break;
                case "CancelarNfse":
                    lpPlugin.BeltaroCancelarNfse(LePedido<nfsetipos.BeltaroCancelarNfseEnvio>(args[1]), lsUrl, null, ref lsResposta);
                    break;
                default:
                    Console.Error.WriteLine("Operação desconhecida: " + args[0]);
                    return 1;
            }

            // The reply is printed and 0 returned even when the reply is an error message from the
            // plug-in.
            Console.WriteLine(lsResposta);
            return 0;
        }

        /// <summary>
        /// Reads the whole file as one T; if the root element does not match T, XmlSerializer
        /// throws InvalidOperationException. The reader is disposed once deserialization ends.
        /// </summary>
        static T LePedido<T>(string psArquivo)
        {
            using (System.IO.StreamReader lsrArquivo = new System.IO.StreamReader(psArquivo))
                return (T)new System.Xml.Serialization.XmlSerializer(typeof(T)).Deserialize(lsrArquivo);
        }
    }
}
