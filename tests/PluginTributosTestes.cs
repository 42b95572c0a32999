using System;
using System.IO;
using nfsetipos;
using Xunit;

namespace testes
{
    // Cada teste chama o plug-in pela interface do host, numa pasta temporária.
    public class PluginTributosTestes : IDisposable
    {
        const string CNPJ_PRESTADOR = "12345678000199";
        const int MUNICIPIO_PRESTADOR = 4106902;

        readonly string gsPasta = Path.Combine(Path.GetTempPath(), "plugin_tributos_" + Guid.NewGuid().ToString("N"));
        readonly nfsecomum.IPluginSolucao gpPlugin = new plugins.plugin_tributos();

        public PluginTributosTestes()
        {
            Directory.CreateDirectory(gsPasta);
        }

        public void Dispose()
        {
            Directory.Delete(gsPasta, true);
        }

        static tcDeclaracaoPrestacaoServico NovoRps(string psNumero, decimal pdValorServicos, sbyte piIssRetido, decimal pdValorIss)
        {
            return new tcDeclaracaoPrestacaoServico
            {
                InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico
                {
                    Rps = new tcInfRps { IdentificacaoRps = new tcIdentificacaoRps { Numero = psNumero, Serie = "1" }, DataEmissao = new DateTime(2026, 12, 1) },
                    Servico = new tcDadosServico
                    {
                        Valores = new tcValoresDeclaracaoServico { ValorServicos = pdValorServicos, DescontoIncondicionado = 10, ValorIss = pdValorIss, Aliquota = 5, ValorPis = 1.5m },
                        IssRetido = piIssRetido,
                        ExigibilidadeISS = 1,
                        CodigoMunicipio = MUNICIPIO_PRESTADOR,
                        CodigoTributacaoMunicipio = "0107"
                    },
                    Tomador = new tcDadosTomador
                    {
                        IdentificacaoTomador = new tcIdentificacaoTomador { CpfCnpj = new tcCpfCnpj { Item = "98765432000110" }, InscricaoMunicipal = "654321" },
                        RazaoSocial = "Tomador Exemplo",
                        Endereco = new tcEndereco { Endereco = "Rua A", Numero = "1", Bairro = "Centro", CodigoMunicipio = MUNICIPIO_PRESTADOR, Uf = "PR", Cep = "80010000" },
                        Contato = new tcContato { Email = "tomador@exemplo.com.br" }
                    }
                }
            };
        }

        // Um lote com os complementos de cada RPS, na ordem da ListaRps.
        static BeltaroEnviarLoteRpsEnvio NovoLote(params tcDeclaracaoPrestacaoServico[] pListaRps)
        {
            BeltaroEnviarLoteRpsEnvio lEnvio = new BeltaroEnviarLoteRpsEnvio
            {
                Arquivo = "lote1",
                EnviarLoteRpsEnvio = new EnviarLoteRpsEnvio { LoteRps = new tcLoteRps { CpfCnpj = new tcCpfCnpj { Item = CNPJ_PRESTADOR }, InscricaoMunicipal = "123456", ListaRps = pListaRps } },
                ComplementoLote = new tcComplementoLote { DadosPrestador = new tcDadosPrestador { Endereco = new tcEndereco { CodigoMunicipio = MUNICIPIO_PRESTADOR } } },
                ComplementoRps = new tcComplementoRps[pListaRps.Length],
                ComplementoServicos = new tcComplementoServico[pListaRps.Length]
            };

            for (int liCont = 0; liCont < pListaRps.Length; liCont++)
            {
                tcIdentificacaoRps lIdentificacao = pListaRps[liCont].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps;

                lEnvio.ComplementoRps[liCont] = new tcComplementoRps { IdentificacaoRps = lIdentificacao, InscricaoEstadualTomador = "9012345", NomeMunicipioTomador = "Curitiba" };
                lEnvio.ComplementoServicos[liCont] = new tcComplementoServico { IdentificacaoRps = lIdentificacao, Servico = new tcDadosServico { Discriminacao = "Servico " + lIdentificacao.Numero } };
            }

            return lEnvio;
        }

        [Fact]
        public void EnviarLoteRpsGravaRegistrosIRVComValoresETotais()
        {
            string lsResposta = "";

            gpPlugin.BeltaroEnviarLoteRps(NovoLote(NovoRps("101", 1000, 2, 50), NovoRps("102", 500, 1, 24.5m)), gsPasta, null, ref lsResposta);

            Assert.Contains("<Codigo>00</Codigo>", lsResposta);
            string[] lsLinhas = File.ReadAllLines(Path.Combine(gsPasta, "lote1.txt"));
            Assert.Equal(4, lsLinhas.Length);
            Assert.StartsWith("\"I\";001;123456;", lsLinhas[0]);
            Assert.StartsWith("\"R\";0;1;101;\"2026/12/01\";\"T\";0107;500;\"J\";98765432000110;654321;9012345;", lsLinhas[1]);
            Assert.EndsWith("\"tomador@exemplo.com.br\";99000;\"N\";0;0;000;000;000;000;150;\"Servico 101|  \";", lsLinhas[1]);
            Assert.EndsWith(";49000;\"S\";2450;0;000;000;000;000;150;\"Servico 102|  \";", lsLinhas[2]);
            Assert.Equal("\"V\";2;148000;2450;0;000;000;000;000;300", lsLinhas[3]);
        }

        [Fact]
        public void EnviarLoteRpsSincronoGravaOMesmoArquivo()
        {
            string lsResposta = "";

            gpPlugin.BeltaroEnviarLoteRpsSincrono(NovoLote(NovoRps("101", 1000, 2, 50)), gsPasta, null, 1, 0, ref lsResposta);

            Assert.Contains("<Codigo>00</Codigo>", lsResposta);
            Assert.Equal(3, File.ReadAllLines(Path.Combine(gsPasta, "lote1.txt")).Length);
        }

        [Fact]
        public void ConsultarLoteRpsAchaORpsNoArquivoDeRetorno()
        {
            string lsRetorno = Path.Combine(gsPasta, "Beltaro_Retorno_" + CNPJ_PRESTADOR);
            Directory.CreateDirectory(lsRetorno);
            File.WriteAllText(Path.Combine(lsRetorno, "retorno.txt"), "56;0;1;100;2026/11/30;\n57;0;1;101;2026/12/01;\n");
            BeltaroConsultarLoteRpsEnvio lEnvio = new BeltaroConsultarLoteRpsEnvio
            {
                Arquivo = "retorno",
                ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = CNPJ_PRESTADOR } }, Protocolo = "1.101" }
            };
            string lsResposta = "";

            gpPlugin.BeltaroConsultarLoteRps(lEnvio, gsPasta, null, ref lsResposta);

            Assert.Contains("<Situacao>4</Situacao>", lsResposta);
            Assert.Contains("<Numero>202600000000057</Numero>", lsResposta);
            Assert.Contains("<DataEmissao>2026-12-01T00:00:00</DataEmissao>", lsResposta);
        }

        [Fact]
        public void OperacoesNaoOferecidasRespondemComONomeDaOperacao()
        {
            string lsConsultarNfseRps = "", lsConsultarNfse = "", lsCancelarNfse = "";

            gpPlugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio(), gsPasta, null, ref lsConsultarNfseRps);
            gpPlugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), gsPasta, null, ref lsConsultarNfse);
            gpPlugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), gsPasta, null, ref lsCancelarNfse);

            Assert.Contains("ConsultarNfseRps", lsConsultarNfseRps);
            Assert.Contains("ConsultarNfse", lsConsultarNfse);
            Assert.DoesNotContain("ConsultarNfseRps", lsConsultarNfse);
            Assert.Contains("CancelarNfse", lsCancelarNfse);
        }

        [Fact]
        public void RetornaURLsMantemAPastaPreenchidaEDaOPadraoAVazia()
        {
            string lsProducao = gsPasta;
            string lsHomologacao = "";

            gpPlugin.RetornaURLs(ref lsProducao, ref lsHomologacao);

            Assert.Equal(gsPasta, lsProducao);
            Assert.Equal("PASTA_COMPARTILHADA_NO_SERVIDOR", lsHomologacao);
        }
    }
}
