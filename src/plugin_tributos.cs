using System;

namespace plugins
{
    /// <summary>
    /// State lives in instance fields, so every call on the same instance reads and changes the
    /// same totals and message buffer.
    /// </summary>
    public class plugin_tributos : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Appended to the log line that each public operation writes when it starts.
        /// </summary>
        const string VERSAO      = "v1.0.2  29/04/2014";
        const string NAMESPACE   = "";
        /// <summary>
        /// Prefix of the return subfolder; DiretorioRetorno appends the provider CPF/CNPJ, so a
        /// CNPJ 12345678000199 gives Beltaro_Retorno_12345678000199 under the url folder.
        /// </summary>
        const string DIR_RETORNO = "Beltaro_Retorno_";

        // Somatórios ao longo do arquivo (chamar RegistroTipoI/R ANTES do RegistroV, porque este último usa esses totais para gerar o registro V!)
        decimal gdSomaValorServicos = 0;
        /// <summary>
        /// Only RPS with IssRetido equal to 1 add to this sum, through ValorIssRetido; ValorServico
        /// adds the service base and the other taxes.
        /// </summary>
        decimal gdSomaValorISSRetido = 0;
        decimal gdSomaValorCofins = 0;
        decimal gdSomaValorCsll = 0;
        decimal gdSomaValorInss = 0;
        decimal gdSomaValorIr = 0;
        decimal gdSomaValorPis = 0;
        /// <summary>
        /// Error text for one query; BeltaroConsultarLoteRps clears it at the start and appends one
        /// E99 fragment for each file that fails.
        /// </summary>
        string  gsMensagemRetorno = "";

        /// <summary>
        /// Holds the fields of one matched return-file line, all as text, for retornoConsultaLote
        /// to turn into XML; that method overwrites competencia with a formatted date-time.
        /// </summary>
        class Nota
        {   
            public string numeroNFSe="";
            public string numeroRps="";
            public string serieRps="";
            public string dataEmissao="";
            public string horaEmissao="";
            public string codigoAutenticidade="";
            public string competencia="";
        }

        //subrotina que retorna a URLs de Homologacao e Producao
        //parâmetros de entrada/saída:
        // producao = se o usuário preencher, a DLL deve assumir essa url para produção, caso contrário deve retornar a URL default
        // homologacao = se o usuário preencher, a DLL deve assumir essa url para homologação, caso contrário deve retornar a URL default
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            // Null and empty both count as not set; any other value is returned unchanged, without
            // checking that it is a usable path.
            if (String.IsNullOrEmpty(producao))
                producao     = "PASTA_COMPARTILHADA_NO_SERVIDOR"; // Exemplo: c:\Windows\Temp
            if (String.IsNullOrEmpty(homologacao))
                homologacao  = "PASTA_COMPARTILHADA_NO_SERVIDOR"; // Exemplo: c:\Windows\Temp
        }

        /// <summary>
        /// Returns a relative folder name only, which callers join to the url with a backslash. An
        /// empty CNPJ is logged, but the bare prefix is still returned.
        /// </summary>
        string DiretorioRetorno(string psPrestadorCnpj)
        {
            if (psPrestadorCnpj == "")
                nfsecomum.Log.WriteLine("*** ERRO: diretório padrão de retorno não encontrado: " + DIR_RETORNO + "<cnpj do prestador>.");

            return DIR_RETORNO + psPrestadorCnpj;
        }

        /// <summary>
        /// Resolves both paths with Path.GetFullPath, which collapses ".." segments, and then does
        /// a case-insensitive prefix test. For example, folder C:\out and path C:\out\..\a.txt
        /// resolve to C:\out\ and C:\a.txt, so the result is false. Because the base ends in a
        /// separator, a sibling such as C:\out2\x does not count as being under C:\out.
        /// </summary>
        static bool DentroDaPasta(string psPasta, string psCaminho)
        {
            string lsBase = System.IO.Path.GetFullPath(psPasta + "\\");
            // Makes sure the base ends in a separator whichever form GetFullPath returned, so the
            // prefix test matches only whole folder names.
            if (!lsBase.EndsWith("\\") && !lsBase.EndsWith("/"))
                lsBase += "\\";

            return System.IO.Path.GetFullPath(psCaminho).StartsWith(lsBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps the text in double quotes as it is, with no escaping; a null value gives an empty
        /// quoted field.
        /// </summary>
        string aspas(string psString)
        {
            return "\"" + psString + "\"";
        }

        /// <summary>
        /// The invariant culture keeps "/" as the date separator, whatever the current culture.
        /// </summary>
        string data(DateTime valor)
        {
            return aspas(valor.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The amount is written with two implied decimals and no separator. For example, 12.5
        /// becomes "12.50" in the invariant culture and then "1250". The result is not quoted,
        /// unlike text fields.
        /// </summary>
        string valor(decimal valor)
        {
            string sValor = valor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            
            // A negative value keeps its sign, so -3 becomes "-3.00" and then "-300".
            return sValor.Replace(".", "");
        }

        /// <summary>
        /// Returns one quoted letter. ExigibilidadeISS 3 gives I, whatever IssRetido is. Otherwise,
        /// when IssRetido is 1, it gives T if the service municipality equals the provider's and F
        /// if it does not. Every other case gives T. Only I, T and F can come out of this method.
        /// </summary>
        string RpsSituacao(nfsetipos.tcInfDeclaracaoPrestacaoServico pInfDecPresServ, int piCodigoMunicipioPrestador)
        {
            // T-Tributado,F-Fora do Municipio,I-Isento,N-Não Tributado, X-Cancelado
            if (pInfDecPresServ.Servico.ExigibilidadeISS == 3) // isento
                return aspas("I");
            else
                if (pInfDecPresServ.Servico.IssRetido == 1) // ISS retido pelo tomador
                    if (pInfDecPresServ.Servico.CodigoMunicipio == piCodigoMunicipioPrestador)
                        return aspas("T");
                    else
                        return aspas("F");
                else
                    return aspas("T");
        }

        /// <summary>
        /// The base is ValorServicos minus both discounts, so 1000 - 50 - 0 = 950, which is written
        /// as 95000. The method also adds the base and the Csll, Cofins, Inss, Ir and Pis amounts
        /// into the running totals, so it has to run exactly once for each RPS, or the V line
        /// counts that RPS twice.
        /// </summary>
        string ValorServico(nfsetipos.tcInfDeclaracaoPrestacaoServico pInfDecPresServ)
        {
            // Somatórios dos impostos
            decimal ldValorBase = pInfDecPresServ.Servico.Valores.ValorServicos - pInfDecPresServ.Servico.Valores.DescontoIncondicionado - pInfDecPresServ.Servico.Valores.DescontoCondicionado;

            gdSomaValorServicos += ldValorBase;
            gdSomaValorCsll += pInfDecPresServ.Servico.Valores.ValorCsll;
            gdSomaValorCofins += pInfDecPresServ.Servico.Valores.ValorCofins;
            gdSomaValorInss += pInfDecPresServ.Servico.Valores.ValorInss;
            gdSomaValorIr += pInfDecPresServ.Servico.Valores.ValorIr;
            gdSomaValorPis += pInfDecPresServ.Servico.Valores.ValorPis;

            return valor(ldValorBase);
        }

        /// <summary>
        /// Scans both complement arrays for entries whose RPS number and series match. Each
        /// matching service description is added followed by a pipe. Each matching observation,
        /// first from ComplementoRps and then from ComplementoServicos, is added after a leading
        /// space. Observations follow all descriptions, so services A and B with observation X give
        /// "A|B| X".
        /// </summary>
        string Discriminacao(nfsetipos.BeltaroEnviarLoteRpsEnvio pEnvio, nfsetipos.tcIdentificacaoRps pIdentificacao)
        {
            string lsDiscriminacao = "";
            string lsObservacao = "";
            int liCont;

            for (liCont = 0; liCont < pEnvio.ComplementoRps.Length; liCont++)
                if ((pIdentificacao.Numero == pEnvio.ComplementoRps[liCont].IdentificacaoRps.Numero) &&
                    (pIdentificacao.Serie == pEnvio.ComplementoRps[liCont].IdentificacaoRps.Serie))
                    lsObservacao = lsObservacao + " " + pEnvio.ComplementoRps[liCont].Observacao;

            for (liCont = 0; liCont < pEnvio.ComplementoServicos.Length; liCont++)
            {
                if ((pIdentificacao.Numero == pEnvio.ComplementoServicos[liCont].IdentificacaoRps.Numero) &&
                    (pIdentificacao.Serie == pEnvio.ComplementoServicos[liCont].IdentificacaoRps.Serie))
                    lsDiscriminacao = lsDiscriminacao + pEnvio.ComplementoServicos[liCont].Servico.Discriminacao + "|";

                if ((pIdentificacao.Numero == pEnvio.ComplementoServicos[liCont].IdentificacaoRps.Numero) &&
                    (pIdentificacao.Serie == pEnvio.ComplementoServicos[liCont].IdentificacaoRps.Serie))
                    lsObservacao = lsObservacao + " " + pEnvio.ComplementoServicos[liCont].Observacao;
            }
            
            // Limita o tamanho em 1000 caracteres para que o campo no site tenha caracteres suficientes (aprox 5.000), porque mesmo com exatos 1000 estoura o limite.
            lsDiscriminacao += lsObservacao;
            // The cut happens before quoting, so the field is at most 1002 characters long once
            // the quotes are added.
            if (lsDiscriminacao.Length > 1000)
                return aspas(lsDiscriminacao.Substring(0, 1000));
            else
                return aspas(lsDiscriminacao);
        }

        /// <summary>
        /// UF EX gives N, whatever the document. Otherwise an 11-character document (CPF length)
        /// gives C, and any other length, including 14 for a CNPJ or an empty string, gives J.
        /// </summary>
        string TomadorIndicador(string psCpfCnpj, string psUfTomador)
        {
            if (psUfTomador == "EX")
                return aspas("N");
            else
                if (psCpfCnpj.Length == 11)
                    return aspas("C");
                else
                    return aspas("J");
        }

        /// <summary>
        /// Returns the IM unquoted when the customer is in the provider's municipality and has one,
        /// and "0" otherwise. An empty string is not null, so it is written as an empty field.
        /// </summary>
        string InscricaoMunicipal(string psIM, int piCodigoMunicipioTomador, int piCodigoMunicipioPrestador)
        {
            // Caso o tomador seja de outro municipio, ou não tenha a im preenchida, retorna zero
            if ((piCodigoMunicipioPrestador != piCodigoMunicipioTomador) || (psIM == null))
                    return "0";
                else
                    return psIM;
        }

        /// <summary>
        /// Any value that is not a number, such as "ISENTO", is written as "0". A long holds the
        /// longest IE (14 digits).
        /// </summary>
        string InscricaoEstadual(string psIE)
        {
            long llTemp;

            // TryParse also accepts a leading sign and surrounding whitespace. When it succeeds,
            // the original text is written, not the parsed number. Null fails and gives "0".
            if (long.TryParse(psIE, out llTemp))
                return psIE;
            else
                return "0";
        }

        string IndicadorIssRetido(sbyte piIssRetido)
        {
            // Only 1 means retained; any other IssRetido value, such as 2, gives N.
            if (piIssRetido == 1)
                return aspas("S");
            else
                return aspas("N");
        }

        /// <summary>
        /// Adds to the retained-ISS total only for a retained RPS, so the V line's ISS sum matches
        /// the amounts on the R lines. A RPS without retention writes a plain 0 and adds nothing.
        /// </summary>
        string ValorIssRetido(sbyte piIssRetido, decimal pdValorIss)
        {
            if (piIssRetido == 1)
            {
                gdSomaValorISSRetido += pdValorIss;

                return valor(pdValorIss);
            }
            else
                return "0";
        }

        /// <summary>
        /// Writes the header line: a quoted I, the literal 001, the batch IM unquoted, and the
        /// current date twice, with each field ending in a semicolon.
        /// </summary>
        void RegistroTipoI(System.IO.StreamWriter arq, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            arq.WriteLine(aspas("I") + ";" + "001" + ";" + 
                          envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal + ";" + 
                          data(DateTime.Now) + ";" + data(DateTime.Now) + ";");
        }

        /// <summary>
        /// ComplementoRps is indexed in step with ListaRps, so it must have at least as many
        /// entries. A non-numeric series stops the loop and returns false, so that the caller
        /// discards the file.
        /// </summary>
        bool RegistroTipoR(System.IO.StreamWriter arq, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            nfsetipos.tcLoteRps rpsEnviados = envio.EnviarLoteRpsEnvio.LoteRps;

            for (int i = 0; i < rpsEnviados.ListaRps.Length; i++)
            {
                nfsetipos.tcInfDeclaracaoPrestacaoServico infDecPresServ = rpsEnviados.ListaRps[i].InfDeclaracaoPrestacaoServico;

                int liSerie;

                // The series is only checked here. The original text, not liSerie, is written, so
                // "001" stays "001".
                if (!int.TryParse(envio.ComplementoRps[i].IdentificacaoRps.Serie, out liSerie))
                {
                    nfsecomum.Log.WriteLine("ERRO: série do RPS deve ser numérica: " + envio.ComplementoRps[i].IdentificacaoRps.Serie);

                    // Lines already written for earlier RPS stay in the stream, and ValorServico
                    // has already added their sums. The caller still writes the V line and then
                    // deletes the file.
                    return false;
                }
                
                // Fields follow a fixed order, each ending in a semicolon. Money fields, including
                // the rate (5 becomes 500), go through valor, and text fields go through aspas.
                // The IM, IE, document, address number, CEP and service code are written unquoted.
                // The second field is always 0, with the series after it. ValorServico and
                // ValorIssRetido run while this line is being built, and that is how the totals
                // grow.
                arq.WriteLine(aspas("R") + ";" + "0" + ";" + // alguns órgãos não permitem letras no campo serie
                              envio.ComplementoRps[i].IdentificacaoRps.Serie + ";" +
                              envio.ComplementoRps[i].IdentificacaoRps.Numero + ";" + 
                              data(infDecPresServ.Rps.DataEmissao) + ";" + 
                              RpsSituacao(infDecPresServ, envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio) + ";" + 
                              infDecPresServ.Servico.CodigoTributacaoMunicipio + ";" +
                              valor(infDecPresServ.Servico.Valores.Aliquota) + ";" + 
                              TomadorIndicador(infDecPresServ.Tomador.IdentificacaoTomador.CpfCnpj.Item, infDecPresServ.Tomador.Endereco.Uf) + ";" + 
                              infDecPresServ.Tomador.IdentificacaoTomador.CpfCnpj.Item + ";" +
                              InscricaoMunicipal(infDecPresServ.Tomador.IdentificacaoTomador.InscricaoMunicipal, infDecPresServ.Tomador.Endereco.CodigoMunicipio, envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio) + ";" + // IM
                              InscricaoEstadual(envio.ComplementoRps[i].InscricaoEstadualTomador) + ";" +
                              aspas(infDecPresServ.Tomador.RazaoSocial) + ";" +
                              aspas("end") + ";" +
                              aspas(infDecPresServ.Tomador.Endereco.Endereco) + ";" +
                              infDecPresServ.Tomador.Endereco.Numero + ";" +
                              aspas(infDecPresServ.Tomador.Endereco.Complemento) + ";" +
                              aspas(infDecPresServ.Tomador.Endereco.Bairro) + ";" +
                              aspas(envio.ComplementoRps[i].NomeMunicipioTomador) + ";" +
                              aspas(infDecPresServ.Tomador.Endereco.Uf) + ";" +
                              infDecPresServ.Tomador.Endereco.Cep + ";" +
                              aspas(infDecPresServ.Tomador.Contato.Email) + ";" +
                              ValorServico(infDecPresServ) + ";" +
                              IndicadorIssRetido(infDecPresServ.Servico.IssRetido) + ";" +
                              ValorIssRetido(infDecPresServ.Servico.IssRetido, infDecPresServ.Servico.Valores.ValorIss) + ";" +
                              "0;" + // valor IPI
                              valor(infDecPresServ.Servico.Valores.ValorCofins) + ";" +
                              valor(infDecPresServ.Servico.Valores.ValorCsll) + ";" +
                              valor(infDecPresServ.Servico.Valores.ValorInss) + ";" +
                              valor(infDecPresServ.Servico.Valores.ValorIr) + ";" +
                              valor(infDecPresServ.Servico.Valores.ValorPis) + ";" +
                              Discriminacao(envio, infDecPresServ.Rps.IdentificacaoRps) + ";");
            }

            return true;
        }

        /// <summary>
        /// The count is the full ListaRps length. The sums are what the R records of this file have
        /// added.
        /// </summary>
        void RegistroTipoV(System.IO.StreamWriter arq, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            arq.WriteLine(aspas("V") + ";" + 
                          envio.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length + ";" + 
                          valor(gdSomaValorServicos) + ";" + 
                          valor(gdSomaValorISSRetido) + ";" +
                          "0;" + // IPI
                          valor(gdSomaValorCofins) + ";" + 
                          valor(gdSomaValorCsll) + ";" + 
                          valor(gdSomaValorInss) + ";" + 
                          valor(gdSomaValorIr) + ";" + 
                          valor(gdSomaValorPis));
        }

        /// <summary>
        /// Positions are 1-based: in a return line, field 3 is the series and field 4 the number.
        /// Quotes are not stripped, and a position past the last field throws
        /// IndexOutOfRangeException.
        /// </summary>
        static string BuscaCampoLinha(string sLinha, int iPosicao)
        {
            string[] campos = sLinha.Split(';');
            return (campos[iPosicao-1]);
        }

        /// <summary>
        /// Splits on the pipe and adds .txt to any name without a dot, so "a|b.ret" gives a.txt and
        /// b.ret. An empty segment, such as one from a trailing pipe, becomes ".txt".
        /// </summary>
        string[] retornaArquivos(string nomeArquivos)
        {            
            string[] arquivos = nomeArquivos.Split('|');
            nfsecomum.Log.WriteLine("Numero Arquivos:"+arquivos.Length);
            
            for(int i=0;i<arquivos.Length;i++)             
            {
                    if (!arquivos[i].Contains("."))
                        arquivos[i] += ".txt";    

                    nfsecomum.Log.WriteLine("ARQUIVO("+ (i+1)+ "): "+arquivos[i]);
            }

            return arquivos;

        }

        /// <summary>
        /// Appends the code tag and the given fragment. Several failures therefore stack inside the
        /// single MensagemRetorno element built at the end of the query.
        /// </summary>
        void retornoConsultarLoteErro(string mensagemRetorno)
        {
            gsMensagemRetorno = gsMensagemRetorno + "<Codigo>E99</Codigo>" + mensagemRetorno;
        }

        string retornoConsultaLote(Nota nota)
        {  
            // Parses dataEmissao with the current culture and joins year, zero-padded month and
            // day, then T, then the first six characters of horaEmissao as hh:mm:ss. With the
            // 000000 set by preencheDadosNota, the time is always 00:00:00. A horaEmissao shorter
            // than six characters throws.
            string competencia =  DateTime.Parse(nota.dataEmissao).Year + "-" + DateTime.Parse(nota.dataEmissao).Month.ToString().PadLeft(2, '0')+ "-" + DateTime.Parse(nota.dataEmissao).Day.ToString().PadLeft(2, '0')
                                  + "T" + nota.horaEmissao.Substring(0,2) + ":" + nota.horaEmissao.Substring(2,2) + ":" + nota.horaEmissao.Substring(4,2);
            // Replaces the raw date copied in preencheDadosNota, so Competencia gets the same
            // formatted value as both DataEmissao elements.
            nota.competencia = competencia;

            return "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + nota.numeroNFSe+ "</Numero><CodigoVerificacao>" + nota.codigoAutenticidade + "</CodigoVerificacao><DataEmissao>" +  competencia + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + nota.numeroRps+ "</Numero><Serie>" + nota.serieRps + "</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" +  competencia + "</DataEmissao> <Status>0</Status></Rps><Competencia>" + nota.competencia + "</Competencia><OptanteSimplesNacional>0</OptanteSimplesNacional><IncentivoFiscal>0</IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
        }

        /// <summary>
        /// Splits a protocol of the form series.number at the first dot. For example, " 1 . 25 "
        /// gives series "1" and number "25" once trimmed. With no dot, both refs keep the values
        /// they had and only a log line is written. With a leading dot, the first three characters,
        /// dot included, become the series and the number is left as it was.
        /// </summary>
        public static void ExtraiSerieNumRpsProtocolo(string protocolo, ref string numero, ref string serie)
        {
            int idxPonto = protocolo.IndexOf(".");

            if (idxPonto < 0)
            {
                nfsecomum.Log.WriteLine("ERRO: Protocolo nao esta no formato correto: <serieRPS>.<numeroRPS>!");
                return;
            }

            if (idxPonto > 0)
            {
                serie  = protocolo.Substring(0, idxPonto);
                // The length covers all the text after the first dot, so "1.2.3" gives number
                // "2.3".
                numero = protocolo.Substring(idxPonto + 1, protocolo.Length - serie.Length - 1);
            }
            else
                serie = protocolo.Substring( 0, 3);
            
            serie  = serie.Trim();
            numero = numero.Trim();
        }

        /// <summary>
        /// Maps one return line: field 5 is the emission date, field 1 the note number, field 3 the
        /// series and field 4 the RPS number. The NFS-e number is the year of the date followed by
        /// field 1 zero-padded to 11 digits, so 57 becomes the year followed by 00000000057.
        /// </summary>
        private static Nota preencheDadosNota(string sLinha)
        {
            Nota nota = new Nota();

            nota.dataEmissao = BuscaCampoLinha(sLinha, 5);
            nota.numeroNFSe = DateTime.Parse(nota.dataEmissao).Year + BuscaCampoLinha(sLinha, 1).PadLeft(11, '0');
            // The line carries no verification code or time, so fixed values are used: 0 as the
            // code and midnight as the time.
            nota.codigoAutenticidade = "0";
            nota.horaEmissao = "000000";
            nota.competencia = nota.dataEmissao;
            nota.numeroRps = BuscaCampoLinha(sLinha, 4);
            nota.serieRps = BuscaCampoLinha(sLinha, 3);

            return nota;
        }

        // Chamado para realizar os procedimentos de emissão de lote RPS.
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_tributos BeltaroEnviarLoteRps " + VERSAO);

            // The url is used as a file-system folder, which is what RetornaURLs supplies by
            // default.
            string dirWebservice = url;
            string dirRetorno = DiretorioRetorno(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);
            string nomeArquivo;
            
            // Cria a pasta de retorno, caso ela não exista.
            if (!System.IO.Directory.Exists(dirWebservice + "\\" + dirRetorno))
                System.IO.Directory.CreateDirectory(dirWebservice + "\\" + dirRetorno);

            // envio.Arquivo is the output name relative to the url folder; a name without a dot
            // gets .txt added.
            nomeArquivo = envio.Arquivo;

            if (!nomeArquivo.Contains("."))
                nomeArquivo += ".txt";

            // Rejects a name that resolves outside the url folder, such as ..\x.txt, before
            // anything is written. The return subfolder has already been created by this point.
            if (!DentroDaPasta(dirWebservice, dirWebservice + "\\" + nomeArquivo))
            {
                nfsecomum.Log.WriteLine("ERRO: nome de arquivo inválido: " + nomeArquivo);

                resposta = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Nome de arquivo inválido: " + System.Security.SecurityElement.Escape(nomeArquivo) +
                           "</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                return;
            }

            // Os somatórios do registro V são os de cada arquivo.
            gdSomaValorServicos = gdSomaValorISSRetido = gdSomaValorCofins = gdSomaValorCsll = gdSomaValorInss = gdSomaValorIr = gdSomaValorPis = 0;

            // A StreamWriter opened with only a path overwrites any existing file of that name and
            // writes UTF-8 without a byte-order mark.
            System.IO.StreamWriter arq = new System.IO.StreamWriter(dirWebservice + "\\" + nomeArquivo);
            bool lbSeriesNumericas;

            // Closing in finally releases the file before the delete below. If a record throws,
            // the exception still propagates and the partial file stays on disk.
            try
            {
                // Registro tipo I: mestre, contendo o CODIGO DA EM
                RegistroTipoI(arq, envio);

                // Registro tipo R: detalhe, contendo os dados dos RPS
                lbSeriesNumericas = RegistroTipoR(arq, envio);

                // Registro tipo V: rodapé, contendo os dados de total
                RegistroTipoV(arq, envio);
            }
            finally
            {
                arq.Close();
            }

            // Uma série não numérica interrompe os registros R: o arquivo incompleto é apagado e o lote, recusado.
            if (!lbSeriesNumericas)
            {
                System.IO.File.Delete(dirWebservice + "\\" + nomeArquivo);

                resposta = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Série do RPS deve ser numérica: arquivo " + System.Security.SecurityElement.Escape(nomeArquivo) +
                           " não gerado</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                return;
            }

            // The success reply carries code 00 and the full escaped path of the file written.
            resposta = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>00</Codigo><Mensagem>Arquivo " + System.Security.SecurityElement.Escape(dirWebservice + "\\" + nomeArquivo) +
                       " gerado com sucesso</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
        }

        // Chamado para realizar os procedimentos de emissão de lote RPS de forma síncrona.
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_tributos BeltaroEnviarLoteRpsSincrono " + VERSAO);

            // Delegates to the batch method, so the file written and the reply are the same.
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
        }

        // Chamado para realizar os procedimentos de consulta de lote RPS de emissão de lote.
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_tributos BeltaroConsultarLoteRps " + VERSAO);

            // Busca nos arquivos de retorno o RPS com a série e o número do protocolo enviado.
            // Se o RPS não for encontrado, retorna com erro.

            string dirWebservice = url;
            string dirRetorno = DiretorioRetorno(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
            // Cleared so that errors from a previous query on this instance do not appear in this
            // reply.
            gsMensagemRetorno = "";
            
            // Cria a pasta de retorno, caso ela não exista.
            if (!System.IO.Directory.Exists(dirWebservice + "\\" + dirRetorno))
                System.IO.Directory.CreateDirectory(dirWebservice + "\\" + dirRetorno);

            nfsecomum.Log.WriteLine("envio.Arquivo: " + envio.Arquivo);
            nfsecomum.Log.WriteLine("Protocolo: " + envio.ConsultarLoteRpsEnvio.Protocolo);

            //retorna todos os arquivos passados na requisicao, delimitados por | 
            string[] arquivos = retornaArquivos(envio.Arquivo);

            bool bEncontrado = false;
            string numero = "";
            string serie = "";

            //realiza a mesma operacao para todos os arquivos passados no request
            for(int j=0;j<arquivos.Length;j++)
            {          
                // Cria a pasta de retorno, caso ela não exista.
                if (!System.IO.Directory.Exists(dirWebservice + "\\" + dirRetorno))
                    System.IO.Directory.CreateDirectory(dirWebservice + "\\" + dirRetorno);

                // Return files are looked up in the provider's return subfolder, not in the url
                // folder where batches are written.
                string nomeArquivoPesq = url + "\\" + dirRetorno + "\\" + arquivos[j];

                // A name that resolves outside the return subfolder is reported the same way as a
                // missing file, and the loop moves on to the next name.
                if (!DentroDaPasta(dirWebservice + "\\" + dirRetorno, nomeArquivoPesq) || !System.IO.File.Exists(nomeArquivoPesq))
                {
                    nfsecomum.Log.WriteLine("Arquivo "+nomeArquivoPesq+", não encontrado!");
                    retornoConsultarLoteErro("<Mensagem>Arquivo não encontrado: " + System.Security.SecurityElement.Escape(nomeArquivoPesq) + "!</Mensagem><Correcao>Pesquise novamente um arquivo existente no diretório (" + dirRetorno + ").</Correcao>");
                }
                else
                {
                    // Faz a leitura para comparação
                    System.IO.StreamReader srRET = new System.IO.StreamReader(nomeArquivoPesq);

                    try
                    {
                        // Parsed again for each file; if the protocol has no dot, numero and serie
                        // keep whatever values they already held.
                        ExtraiSerieNumRpsProtocolo(envio.ConsultarLoteRpsEnvio.Protocolo, ref numero, ref serie);

                        string sLinha;

                        // Fields 3 and 4 are compared as raw text with exact, case-sensitive
                        // equality. The first match ends the method with the success reply, and
                        // errors collected from earlier files are dropped. A line with fewer than
                        // four fields throws from BuscaCampoLinha.
                        while ((sLinha = srRET.ReadLine()) != null)
                        {
                            if (BuscaCampoLinha(sLinha, 3) == serie && BuscaCampoLinha(sLinha, 4) == numero)
                            {
                                resposta = retornoConsultaLote(preencheDadosNota(sLinha));
                                return;
                            }
                        }
                    }
                    finally
                    {
                        // Also runs on the early return above, so the reader is closed when a
                        // match is found.
                        srRET.Close();
                    }

                    // Reached only when no line in this file matched; the search then continues
                    // with the next file.
                    retornoConsultarLoteErro("<Mensagem>O RPS de série.número " + serie + "." + numero + ", não foi encontrado no arquivo " + System.Security.SecurityElement.Escape(arquivos[j]) + "!</Mensagem><Correcao>Pesquise novamente esse RPS em outro arquivo</Correcao>");
                }

                if (bEncontrado)
                {
                    break;
                }
           }

            // The reply wraps every collected error fragment in one MensagemRetorno element, with
            // Situacao 2.
            if(!bEncontrado)
                resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno>" + gsMensagemRetorno + "</MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
        }

        // Chamado para realizar os procedimentos de consulta de NFSe de RPS.
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_tributos BeltaroConsultarNfseRps " + VERSAO);

            // No file is read; the reply comes entirely from the common not-implemented routine.
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarNfseRps");
        }

        // Chamado para realizar os procedimentos de consulta de NFSe.
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_tributos BeltaroConsultarNfse " + VERSAO);

            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarNfse");
        }

        // Chamado para realizar os procedimentos de cancelamento de NFSe.
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_tributos BeltaroCancelarNfse " + VERSAO);

            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }
    }
}
