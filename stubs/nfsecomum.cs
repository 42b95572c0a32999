// Stand-in for the host program's assembly nfsecomum, which is not on these machines: only what
// plugin_tributos uses, so that the plug-in builds and runs.
using System;
using System.Security.Cryptography.X509Certificates;

namespace nfsecomum
{
    // The operations that the host calls on a plug-in.
    public interface IPluginSolucao
    {
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    // O log do host: cada linha vai para a saída de erro.
    public static class Log
    {
        public static void WriteLine(string psLinha)
        {
            Console.Error.WriteLine(psLinha);
        }
    }

    public static class Rotinas
    {
        // Resposta de uma operação que o plug-in não oferece, no formato das respostas do plug-in.
        public static string OperacaoNaoImplementada(string psOperacao)
        {
            return "<" + psOperacao + "Resposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Operação " + psOperacao +
                   " não implementada</Mensagem></MensagemRetorno></ListaMensagemRetorno></" + psOperacao + "Resposta>";
        }
    }
}
