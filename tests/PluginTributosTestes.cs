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
        /// <summary>
        /// The municipality put into every RPS, tomador and ComplementoLote;
        /// RegistroRAplicaAsRegrasDoRps swaps in OUTRO_MUNICIPIO to move the service or the tomador
        /// away from the prestador.
        /// </summary>
        const int MUNICIPIO_PRESTADOR = 4106902;
        const int OUTRO_MUNICIPIO = 3550308;

        /// <summary>
        /// A GUID in the name keeps concurrent test instances from sharing a folder.
        /// </summary>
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

        /// <summary>
        /// Every RPS has a DescontoIncondicionado of 10, an Aliquota of 5 and a ValorPis of 1.5,
        /// and both the service and the tomador are in MUNICIPIO_PRESTADOR. The expected totals in
        /// the tests below depend on these values.
        /// </summary>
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
            // Arquivo "lote1" is why EnviarLote reads lote1.txt. Each complement shares its
            // IdentificacaoRps object with its RPS, so later changes to the RPS number show in
            // both.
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
                // Each complement's Discriminacao is "Servico " plus the RPS number; the R-record
                // assertions expect this text.
                lEnvio.ComplementoServicos[liCont] = new tcComplementoServico { IdentificacaoRps = lIdentificacao, Servico = new tcDadosServico { Discriminacao = "Servico " + lIdentificacao.Numero } };
            }

            return lEnvio;
        }

        // Envia o lote para a pasta, confere a resposta de sucesso e devolve as linhas do arquivo gravado.
        string[] EnviarLote(BeltaroEnviarLoteRpsEnvio pEnvio)
        {
            string lsResposta = "";

            // For this plug-in the url argument is the output folder.
            gpPlugin.BeltaroEnviarLoteRps(pEnvio, gsPasta, null, ref lsResposta);

            // E99 is the error code in the other tests, so checking for 00 here also catches a
            // refused lote before the file is read.
            Assert.Contains("<Codigo>00</Codigo>", lsResposta);
            return File.ReadAllLines(Path.Combine(gsPasta, "lote1.txt"));
        }

        // Os valores e as datas têm o mesmo formato na cultura brasileira (vírgula decimal) e na alemã (datas com ponto).
        [Theory]
        [InlineData("pt-BR")]
        [InlineData("de-DE")]
        public void EnviarLoteRpsGravaRegistrosIRVComValoresETotais(string psCultura)
        {
            // The current culture is saved so that the finally block can restore it; otherwise
            // later tests on the same thread would run under pt-BR or de-DE.
            System.Globalization.CultureInfo lCultura = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(psCultura);
            BeltaroEnviarLoteRpsEnvio lEnvio = NovoLote(NovoRps("101", 1000, 2, 50), NovoRps("102", 500, 1, 24.5m));
            string[] lsLinhas;

            try
            {
                // O mesmo plug-in envia o lote duas vezes: o registro V tem os totais de um arquivo só.
                EnviarLote(lEnvio);
                lsLinhas = EnviarLote(lEnvio);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = lCultura;
            }

            // Two RPS give four lines: I, two R and V. A count of four after two sends also shows
            // the second send did not append to the first file.
            Assert.Equal(4, lsLinhas.Length);
            Assert.StartsWith("\"I\";001;123456;", lsLinhas[0]);
            // RPS 101 has an IssRetido of 2, so the R line shows "N" with a retained ISS of 0.
            Assert.StartsWith("\"R\";0;1;101;\"2026/12/01\";\"T\";0107;500;\"J\";98765432000110;654321;9012345;", lsLinhas[1]);
            // The service value is 1000 minus the discount of 10, written with two implied
            // decimals and no separator: 990 becomes 99000. PIS 1.5 becomes 150.
            Assert.EndsWith("\"tomador@exemplo.com.br\";99000;\"N\";0;0;000;000;000;000;150;\"Servico 101|  \";", lsLinhas[1]);
            // RPS 102 has an IssRetido of 1, so "S" is followed by its ValorIss of 24.5, written
            // as 2450.
            Assert.EndsWith(";49000;\"S\";2450;0;000;000;000;000;150;\"Servico 102|  \";", lsLinhas[2]);
            // The V line holds the count 2, the values 99000 + 49000 = 148000, the retained ISS
            // 2450 (only RPS 102's) and PIS 150 + 150 = 300. Because every culture expects the
            // same text, the output must not depend on culture.
            Assert.Equal("\"V\";2;148000;2450;0;000;000;000;000;300", lsLinhas[3]);
        }

        // Situação, indicador do tomador, IM, IE, valor do serviço, indicador e valor do ISS retido.
        [Theory]
        [InlineData(3, 1, OUTRO_MUNICIPIO, "EX", "98765432000110", MUNICIPIO_PRESTADOR, "110042490114", "\"I\";\"N\";654321;110042490114;98500;\"S\";5000")]
        [InlineData(1, 1, OUTRO_MUNICIPIO, "SP", "12345678901", OUTRO_MUNICIPIO, "ISENTO", "\"F\";\"C\";0;0;98500;\"S\";5000")]
        [InlineData(1, 1, MUNICIPIO_PRESTADOR, "PR", "98765432000110", MUNICIPIO_PRESTADOR, "9012345", "\"T\";\"J\";654321;9012345;98500;\"S\";5000")]
        [InlineData(1, 2, OUTRO_MUNICIPIO, "PR", "98765432000110", MUNICIPIO_PRESTADOR, "9012345", "\"T\";\"J\";654321;9012345;98500;\"N\";0")]
        public void RegistroRAplicaAsRegrasDoRps(int piExigibilidade, int piIssRetido, int piMunicipioServico, string psUf, string psCpfCnpj, int piMunicipioTomador, string psIE, string psEsperado)
        {
            tcDeclaracaoPrestacaoServico lRps = NovoRps("201", 1000, (sbyte)piIssRetido, 50);
            tcInfDeclaracaoPrestacaoServico lInf = lRps.InfDeclaracaoPrestacaoServico;
            lInf.Servico.ExigibilidadeISS = (sbyte)piExigibilidade;
            lInf.Servico.CodigoMunicipio = piMunicipioServico;
            // This adds a conditional discount of 5 to the unconditional 10, so every row expects
            // 1000 - 10 - 5 = 985, written as 98500.
            lInf.Servico.Valores.DescontoCondicionado = 5;
            lInf.Tomador.Endereco.Uf = psUf;
            lInf.Tomador.Endereco.CodigoMunicipio = piMunicipioTomador;
            lInf.Tomador.IdentificacaoTomador.CpfCnpj.Item = psCpfCnpj;
            BeltaroEnviarLoteRpsEnvio lEnvio = NovoLote(lRps);
            lEnvio.ComplementoRps[0].InscricaoEstadualTomador = psIE;

            string[] lsCampos = EnviarLote(lEnvio)[1].Split(';');
            // Only these seven fields, counted from zero after splitting on ';', are compared; the
            // rest of the R line is left unchecked.
            Assert.Equal(psEsperado, String.Join(";", lsCampos[5], lsCampos[8], lsCampos[10], lsCampos[11], lsCampos[22], lsCampos[23], lsCampos[24]));
        }

        static tcComplementoServico NovoServico(string psSerie, string psNumero, string psDiscriminacao, string psObservacao)
        {
            return new tcComplementoServico { IdentificacaoRps = new tcIdentificacaoRps { Numero = psNumero, Serie = psSerie }, Servico = new tcDadosServico { Discriminacao = psDiscriminacao }, Observacao = psObservacao };
        }

        [Fact]
        public void DiscriminacaoJuntaOsServicosDoRpsEAsObservacoesECortaEm1000()
        {
            BeltaroEnviarLoteRpsEnvio lEnvio = NovoLote(NovoRps("301", 1000, 2, 50), NovoRps("302", 1000, 2, 50));
            lEnvio.ComplementoRps[0].Observacao = "Obs do RPS";
            // These entries replace the per-RPS complements. Entries are matched to an RPS by both
            // série and número, so the série 2 entry for number 301 must not appear.
            lEnvio.ComplementoServicos = new[]
            {
                NovoServico("1", "301", "Texto A", "Obs A"),
                NovoServico("1", "302", new string('x', 1200), null),
                NovoServico("2", "301", "Outra serie", "Obs de outra serie"),
                NovoServico("1", "301", "Texto B", "Obs B")
            };

            string[] lsLinhas = EnviarLote(lEnvio);
            // For RPS 301 the expected field holds the série 1 texts in order, joined by "|", then
            // a "| " separator, then the RPS observation and the service observations, separated
            // by spaces. RPS 302 has no observations at all.
            Assert.Equal("\"Texto A|Texto B| Obs do RPS Obs A Obs B\"", lsLinhas[1].Split(';')[31]);
            // The 1200-character text is cut to its first 1000 characters, and the quotes come on
            // top of that.
            Assert.Equal("\"" + new string('x', 1000) + "\"", lsLinhas[2].Split(';')[31]);
        }

        [Fact]
        public void RegistroVSomaOsImpostosDosRegistrosR()
        {
            tcDeclaracaoPrestacaoServico lRps1 = NovoRps("101", 1000, 2, 50);
            tcDeclaracaoPrestacaoServico lRps2 = NovoRps("102", 500, 2, 25);
            // Replacing Valores drops the discount of 10 from NovoRps, so RPS 101 is written as
            // 100000 rather than 99000.
            lRps1.InfDeclaracaoPrestacaoServico.Servico.Valores = new tcValoresDeclaracaoServico { ValorServicos = 1000, ValorCofins = 1, ValorCsll = 2, ValorInss = 3, ValorIr = 4, ValorPis = 5 };
            lRps2.InfDeclaracaoPrestacaoServico.Servico.Valores = new tcValoresDeclaracaoServico { ValorServicos = 500, ValorCofins = 10, ValorCsll = 20, ValorInss = 30, ValorIr = 40, ValorPis = 50 };

            string[] lsLinhas = EnviarLote(NovoLote(lRps1, lRps2));
            Assert.EndsWith(";100000;\"N\";0;0;100;200;300;400;500;\"Servico 101|  \";", lsLinhas[1]);
            // Each tax total is the sum over the R lines: COFINS 1 + 10 = 11, written 1100, and so
            // on up to PIS 5 + 50 = 55, written 5500. No ISS is retained, so that total appears as
            // 000.
            Assert.Equal("\"V\";2;150000;000;0;1100;2200;3300;4400;5500", lsLinhas[3]);
        }

        [Fact]
        public void EnviarLoteRpsRecusaArquivoForaDaPastaSemGravarNada()
        {
            // This subfolder is never created; the file name below uses ".." to climb out of it
            // and back into gsPasta.
            string lsCompartilhada = Path.Combine(gsPasta, "compartilhada");
            BeltaroEnviarLoteRpsEnvio lEnvio = NovoLote(NovoRps("101", 1000, 2, 50));
            lEnvio.Arquivo = "..\\fora";
            string lsResposta = "";

            gpPlugin.BeltaroEnviarLoteRps(lEnvio, lsCompartilhada, null, ref lsResposta);

            Assert.Contains("<Codigo>E99</Codigo>", lsResposta);
            // The search covers gsPasta and all its subfolders, so a file written inside or above
            // the subfolder would both fail the test.
            Assert.Empty(Directory.GetFiles(gsPasta, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void SerieNaoNumericaRecusaOLoteSemDeixarArquivo()
        {
            tcDeclaracaoPrestacaoServico lRpsLetra = NovoRps("102", 1000, 2, 50);
            // The bad série is on the middle RPS, so RPS 101 comes before it; the missing
            // lote1.txt shows no partial file is left behind.
            lRpsLetra.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = "A";
            string lsResposta = "";

            gpPlugin.BeltaroEnviarLoteRps(NovoLote(NovoRps("101", 1000, 2, 50), lRpsLetra, NovoRps("103", 1000, 2, 50)), gsPasta, null, ref lsResposta);

            Assert.Contains("<Codigo>E99</Codigo>", lsResposta);
            Assert.False(File.Exists(Path.Combine(gsPasta, "lote1.txt")));
        }

        [Fact]
        public void EnviarLoteRpsSincronoGravaOMesmoArquivo()
        {
            string lsResposta = "";

            // The attempts (1) and interval (0) match the command-line example.
            gpPlugin.BeltaroEnviarLoteRpsSincrono(NovoLote(NovoRps("101", 1000, 2, 50)), gsPasta, null, 1, 0, ref lsResposta);

            Assert.Contains("<Codigo>00</Codigo>", lsResposta);
            // Three lines means one I, one R and one V, the same layout as the asynchronous send.
            Assert.Equal(3, File.ReadAllLines(Path.Combine(gsPasta, "lote1.txt")).Length);
        }

        // Grava o arquivo de retorno com as NFS-e 56 (RPS 1.100) e 57 (RPS 1.101) e pede o protocolo nos arquivos dados.
        string ConsultarLote(string psArquivo, string psProtocolo)
        {
            // The test expects the plug-in to look for return files in gsPasta under
            // "Beltaro_Retorno_" plus the prestador's CPF/CNPJ. Each return line holds the NFS-e
            // number, then a field, then the série, the RPS number and the date.
            string lsRetorno = Path.Combine(gsPasta, "Beltaro_Retorno_" + CNPJ_PRESTADOR);
            Directory.CreateDirectory(lsRetorno);
            File.WriteAllText(Path.Combine(lsRetorno, "retorno.txt"), "56;0;1;100;2026/11/30;\n57;0;1;101;2026/12/01;\n");
            BeltaroConsultarLoteRpsEnvio lEnvio = new BeltaroConsultarLoteRpsEnvio
            {
                Arquivo = psArquivo,
                ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = CNPJ_PRESTADOR } }, Protocolo = psProtocolo }
            };
            string lsResposta = "";

            gpPlugin.BeltaroConsultarLoteRps(lEnvio, gsPasta, null, ref lsResposta);

            return lsResposta;
        }

        [Fact]
        public void ConsultarLoteRpsAchaORpsNoArquivoDeRetorno()
        {
            // Protocol "1.101" means série 1 and RPS 101, which matches the second line of the
            // return file, NFS-e 57.
            string lsResposta = ConsultarLote("retorno", "1.101");

            // Situacao 4 is expected when the RPS is found; the not-found cases below expect 2.
            Assert.Contains("<Situacao>4</Situacao>", lsResposta);
            Assert.Contains("<Numero>202600000000057</Numero>", lsResposta);
            Assert.Contains("<DataEmissao>2026-12-01T00:00:00</DataEmissao>", lsResposta);
        }

        // Um arquivo ausente e um RPS fora do arquivo dão, cada um, a sua mensagem; um protocolo sem ponto não dá série nem número.
        [Theory]
        [InlineData("ausente|retorno", "1.102", "Arquivo não encontrado: ")]
        [InlineData("retorno", "101", "O RPS de série.número ., não foi encontrado")]
        public void ConsultarLoteRpsSemORpsRespondeSituacao2ComAsMensagens(string psArquivo, string psProtocolo, string psMensagem)
        {
            // ConsultarLote rewrites the return file each time, so both calls see the same input.
            string lsResposta = ConsultarLote(psArquivo, psProtocolo);

            // A mesma consulta no mesmo plug-in não repete as mensagens da anterior.
            Assert.Equal(lsResposta, ConsultarLote(psArquivo, psProtocolo));
            Assert.Contains("<Situacao>2</Situacao>", lsResposta);
            Assert.Contains(psMensagem, lsResposta);
            Assert.Contains(", não foi encontrado no arquivo retorno.txt!", lsResposta);
        }

        [Fact]
        public void ExtraiSerieNumRpsProtocoloSeparaSerieENumero()
        {
            string lsNumero = "", lsSerie = "";

            // The número comes before the série in the parameter list; the série is the text
            // before the dot.
            plugins.plugin_tributos.ExtraiSerieNumRpsProtocolo("1.123", ref lsNumero, ref lsSerie);

            Assert.Equal("1", lsSerie);
            Assert.Equal("123", lsNumero);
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
            // "ConsultarNfse" is also part of "ConsultarNfseRps", so this check makes sure
            // ConsultarNfse does not return the ConsultarNfseRps reply.
            Assert.DoesNotContain("ConsultarNfseRps", lsConsultarNfse);
            Assert.Contains("CancelarNfse", lsCancelarNfse);
        }

        [Fact]
        public void RetornaURLsMantemAPastaPreenchidaEDaOPadraoAVazia()
        {
            // A production value that is already filled must come back unchanged; only the
            // homologation value gets the plug-in's default.
            string lsProducao = gsPasta;
            string lsHomologacao = "";

            gpPlugin.RetornaURLs(ref lsProducao, ref lsHomologacao);

            Assert.Equal(gsPasta, lsProducao);
            Assert.Equal("PASTA_COMPARTILHADA_NO_SERVIDOR", lsHomologacao);
        }
    }
}
