using System;
using System.Data.SqlClient;
using Xunit;
using static VerbaPadServiceConfig.Tests.Database;

namespace VerbaPadServiceConfig.Tests
{
    // MainMod's calls against the ERP database, through the SQL Server stand-in.
    public class MainModDatabaseTests
    {
        private static void SeedPrices(SqlConnection conn)
        {
            Execute(conn, "insert into Produtos (Codigo, PrecoVenda1, PrecoVenda2, UltPrecoCompra) values ('P1', 10, 20, 7)");
            Execute(conn, "insert into Clientes (Codigo, PrecoStock, TaxaAgravamento) values ('C1', 2, 10)");
            Execute(conn, "insert into UtilConfGeral (Utilizador, Precario, PVP) values ('UP', 'P', 1), ('UC', 'C', 1), ('UD', 'D', 1)");
        }

        [Fact]
        public void GetPrecosProdutos_GivesTheUsersPrice_RaisedByTheCustomersRate()
        {
            using (SqlConnection conn = Open())
            {
                SeedPrices(conn);
                int precario;
                Assert.Equal(11, MainMod.GetPrecosProdutos(conn, "UP", "C", "C1", "P1", out precario), 6);
                Assert.Equal(1, precario);
            }
        }

        [Fact]
        public void GetPrecosProdutos_TakesTodaysPrice_TheCustomersPriceList_NoPrice_OrThePurchasePrice()
        {
            using (SqlConnection conn = Open())
            {
                SeedPrices(conn);
                Execute(conn, "insert into ProdutosDia (Produto, Data, Preco) values ('P1', @p0, 5)", DateTime.Now.ToString("yyyy-MM-dd"));
                int precario;
                Assert.Equal(5, MainMod.GetPrecosProdutos(conn, "UP", "C", "C1", "P1", out precario));
                Execute(conn, "delete from ProdutosDia");
                Assert.Equal(22, MainMod.GetPrecosProdutos(conn, "UC", "C", "C1", "P1", out precario), 6);
                Assert.Equal(2, precario);
                Assert.Equal(10, MainMod.GetPrecosProdutos(conn, "UC", "C", "", "P1", out precario));
                Assert.Equal(1, precario);
                Assert.Equal(0, MainMod.GetPrecosProdutos(conn, "UD", "C", "C1", "P1", out precario));
                Assert.Equal(0, precario);
                Assert.Equal(7, MainMod.GetPrecosProdutos(conn, "UP", "F", "F1", "P1", out precario));
                Assert.Equal(11, MainMod.GetPrecosProdutos(conn, "UP", "C", "C1", "P1", out precario), 6);
            }
        }

        private static double[] Discounts(SqlConnection conn, string cliFor, string entity, string user)
        {
            double d1, d2, d3;
            Assert.True(MainMod.Get_DescontosProdutos(conn, cliFor, entity, "P1", user, 2, out d1, out d2, out d3));
            return new[] { d1, d2, d3 };
        }

        [Fact]
        public void Get_DescontosProdutos_GivesTheProductsSaleDiscountsThatTheUserNames()
        {
            using (SqlConnection conn = Open())
            {
                Execute(conn, "insert into Produtos (Codigo, DescontoVenda1, DescontoVenda2, DescontoVenda3) values ('P1', 5, 3, 2)");
                Execute(conn, "insert into UtilConfGeral (Utilizador, Descontos, Desconto1, Desconto2, Desconto3) values ('U1', 'P', '2', '', '1')");
                Assert.Equal(new double[] { 3, 0, 5 }, Discounts(conn, "C", "C1", "U1"));
            }
        }

        [Fact]
        public void Get_DescontosProdutos_GivesTheCustomers_TheTabulated_AndTheSuppliersDiscounts()
        {
            using (SqlConnection conn = Open())
            {
                Execute(conn, "insert into Produtos (Codigo, DescontoCompra1, DescontoCompra2, DescontoCompra3, DescontoTabelado) values ('P1', 4, 2, 1, 'TP')");
                Execute(conn, "insert into Clientes (Codigo, Desconto1, Desconto2, Desconto3, DescontoTabelado) values ('C1', 10, 5, 1, 'TC')");
                Execute(conn, "insert into Fornece (Codigo, Desconto1, Desconto2, Desconto3) values ('F1', 8, 0, 0)");
                Execute(conn, "insert into TabDescontosTabelados (Codigo, Desconto1, Desconto2, Desconto3) values ('TC', 6, 0, 0), ('TP', 15, 0, 0)");
                Execute(conn, "insert into UtilConfGeral (Utilizador, Descontos, Desconto1, Desconto2, Desconto3, DescFPro) values ('UC', 'C', '1', '2', '', 0), ('UT', 'T', '', '', '', 1), ('UF', '', '', '', '', 0)");
                Assert.Equal(new double[] { 10, 5, 0 }, Discounts(conn, "C", "C1", "UC"));
                Assert.Equal(new double[] { 6, 0, 0 }, Discounts(conn, "C", "C1", "UT"));
                Assert.Equal(new double[] { 4, 2, 1 }, Discounts(conn, "F", "F1", "UT"));
                Assert.Equal(new double[] { 8, 0, 0 }, Discounts(conn, "F", "F1", "UF"));
                Execute(conn, "update TabDescontosTabelados set Desconto1 = 20 where Codigo = 'TC'");
                Assert.Equal(new double[] { 15, 0, 0 }, Discounts(conn, "C", "C1", "UT"));
            }
        }

        private class TabDescontos
        {
            public string Encontrou, PrecoValor, Precario;
            public double Preco;
            public double[] Descontos;
            public int DescontoValor;
        }

        private static TabDescontos VerTabDescontos(string db, string tipoMov, string data, string hora)
        {
            TabDescontos t = new TabDescontos { Descontos = new double[3] };
            Assert.True(MainMod.VerTabDescontos(Server, db, "verba", "verba", "C1", "P1", data, out t.Encontrou, out t.Preco, out t.Descontos[0], out t.Descontos[1], out t.Descontos[2], out t.PrecoValor, out t.Precario, tipoMov, hora, out t.DescontoValor));
            return t;
        }

        [Fact]
        public void VerTabDescontos_FindsTheCustomersSpecialPrice_ForTheDateAndHour()
        {
            string db = NewName();
            int open = Connections();
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal("N", VerTabDescontos(db, "", "2026-06-15", "10:00").Encontrou);
            }
            Assert.Equal(1, Connections() - open);
            using (SqlConnection conn = Open(db))
            {
                Execute(conn, "insert into Clientes (Codigo, Desconto1, Desconto2, Desconto3) values ('C1', 10, 5, 1)");
                Execute(conn, "insert into Produtos (Codigo, PrecoVenda1, PrecoVenda3, DescontoVenda1) values ('P1', 10, 8, 4)");
                Execute(conn, "insert into TabDescontos (Cliente, Produto, Tipo, DataInicial, DataFinal, HoraIni, HoraFim, ControloQuant, PrecoDesc, PrecoDigit) values ('C1', 'P1', '', '2026-01-01', '2026-12-31', '00:00', '23:59', 0, 'P', 9.5)");
            }
            TabDescontos found = VerTabDescontos(db, "", "2026-06-15", "10:00");
            Assert.StartsWith("S", found.Encontrou);
            Assert.Equal("P", found.PrecoValor);
            Assert.Equal(9.5, found.Preco);
            Assert.Equal("N", VerTabDescontos(db, "", "2027-01-10", "10:00").Encontrou);
            using (SqlConnection conn = Open(db))
            {
                Execute(conn, "update TabDescontos set DataInicial = '2024-06-01', DataFinal = '2024-06-30', HoraIni = '08:00', HoraFim = '12:00', PrecoDigit = 6");
            }
            found = VerTabDescontos(db, "", "2024-06-15", "10:00");
            Assert.Equal(new object[] { "S", 6.0 }, new object[] { found.Encontrou.Substring(0, 1), found.Preco });
            using (SqlConnection conn = Open(db))
            {
                Execute(conn, "delete from Clientes; update TabDescontos set PrecoDesc = 'D', DescCli = 'S'");
            }
            open = Connections();
            for (int i = 0; i < 3; i++)
            {
                Assert.ThrowsAny<Exception>(() => VerTabDescontos(db, "", "2024-06-15", "10:00"));
            }
            Assert.True(Connections() - open <= 2);
        }

        [Fact]
        public void VerTabDescontos_GivesThePriceList_TheTypedTheCustomersOrTheProductsDiscounts_OrBoth()
        {
            string db = NewName();
            using (SqlConnection conn = Open(db))
            {
                Execute(conn, "insert into Clientes (Codigo, Desconto1, Desconto2, Desconto3) values ('C1', 10, 5, 1)");
                Execute(conn, "insert into Produtos (Codigo, PrecoVenda1, PrecoVenda3, DescontoVenda1) values ('P1', 10, 8, 4)");
                string row = "insert into TabDescontos (Cliente, Produto, Tipo, DataInicial, DataFinal, HoraIni, HoraFim, ControloQuant, PrecoDesc, PrecoDigit, PrecoPro, Desc1Digit, Desc2Digit, DescCli, DescPro, DescontoValor) values ('C1', 'P1', @p0, '2026-01-01', '2026-12-31', '00:00', '00:00', 0, @p1, 0, @p2, 7, 2, @p3, @p4, 1)";
                Execute(conn, row, "PR", "P", "3", "", "");
                Execute(conn, row, "DT", "D", "", "", "");
                Execute(conn, row, "DC", "D", "", "S", "");
                Execute(conn, row, "DP", "D", "", "", "S");
                Execute(conn, row, "TT", "T", "1", "", "");
                Execute(conn, row, "FAC", "D", "", "S", "");
                Execute(conn, "insert into TabDescontos (Cliente, Produto, Tipo, DataInicial, DataFinal, HoraIni, HoraFim, ControloQuant, PrecoDesc, PrecoDigit) values ('C1', 'P1', 'FAC', '2026-06-01', '2026-06-30', '00:00', '00:00', 0, 'P', 6)");
            }
            TabDescontos t = VerTabDescontos(db, "PR", "2026-06-15", "10:00");
            Assert.Equal(new object[] { "P", 8.0, "3" }, new object[] { t.PrecoValor, t.Preco, t.Precario });
            t = VerTabDescontos(db, "DT", "2026-06-15", "10:00");
            Assert.Equal(new object[] { "D", 7.0, 2.0, 0.0, 1 }, new object[] { t.PrecoValor, t.Descontos[0], t.Descontos[1], t.Descontos[2], t.DescontoValor });
            Assert.Equal(new double[] { 10, 5, 1 }, VerTabDescontos(db, "DC", "2026-06-15", "10:00").Descontos);
            Assert.Equal(new double[] { 4, 0, 0 }, VerTabDescontos(db, "DP", "2026-06-15", "10:00").Descontos);
            t = VerTabDescontos(db, "TT", "2026-06-15", "10:00");
            Assert.Equal(new object[] { "T", 10.0, 7.0, 2.0 }, new object[] { t.PrecoValor, t.Preco, t.Descontos[0], t.Descontos[1] });
            Assert.StartsWith("S", t.Encontrou);
            t = VerTabDescontos(db, "FAC", "2026-08-15", "10:00");
            Assert.Equal(new object[] { "S", 10.0, 5.0, 1.0 }, new object[] { t.Encontrou.Substring(0, 1), t.Descontos[0], t.Descontos[1], t.Descontos[2] });
        }

        [Fact]
        public void ClientesTabIva_AndGET_Vendedor_FollowTheCustomersSettings()
        {
            using (SqlConnection conn = Open())
            {
                Execute(conn, "insert into TabIva (Codigo, Taxa, Incluido) values ('06', 6, 1), ('23', 23, 0)");
                Execute(conn, "insert into ClientesTabIva (Cliente, TabIva, TabIvaEquivalente) values ('C1', '23', '06')");
                double taxa;
                int incluido;
                Assert.Equal("06", MainMod.ClientesTabIva(conn, "C1", "23", out taxa, out incluido));
                Assert.Equal(new object[] { 6.0, 1 }, new object[] { taxa, incluido });
                Assert.Equal("23", MainMod.ClientesTabIva(conn, "C2", "23", out taxa, out incluido));
                Assert.Equal(new object[] { 0.0, 0 }, new object[] { taxa, incluido });

                Execute(conn, "insert into Produtos (Codigo, VendedorHabitual) values ('P1', 'VP'), ('P2', '')");
                Execute(conn, "insert into Clientes (Codigo, Vendedor) values ('C1', 'VC')");
                Execute(conn, "insert into UtilConfGeral (Utilizador, VendDef, VendedorUtil) values ('UP', 'P', 'VU'), ('UC', 'C', 'VU'), ('UU', 'U', 'VU')");
                Assert.Equal("VP", MainMod.GET_Vendedor(conn, "C1", "P1", "UP"));
                Assert.Equal("VC", MainMod.GET_Vendedor(conn, "C1", "P1", "UC"));
                Assert.Equal("VU", MainMod.GET_Vendedor(conn, "C1", "P1", "UU"));
                Assert.Equal("VC", MainMod.GET_Vendedor(conn, "C1", "P2", "UP"));
            }
        }

        private static void SeedStock(SqlConnection conn)
        {
            Execute(conn, "insert into MovProduto (Codigo, AfectaStk, QuantNormal, Localizacao) values ('P1', 'E+', 10, 'A1'), ('P1', 'S+', 3, 'A1'), ('P1', 'E-', 2, 'A1'), ('P1', 'E+', 5, 'B2'), ('P1', 'S-', 1, 'B2'), ('P2', 'E+', 50, 'C3')");
        }

        [Fact]
        public void GetSaldoProduto_GivesTheStock_InAllOrOneLocation()
        {
            using (SqlConnection conn = Open())
            {
                SeedStock(conn);
                Assert.Equal(11, MainMod.GetSaldoProduto(conn, "P1", ""));
                Assert.Equal(5, MainMod.GetSaldoProduto(conn, "P1", "A1"));
                Assert.Equal("B2", MainMod.VerLocalizacao(conn, "P1"));
            }
        }

        [Fact]
        public void VerLancamentosNegDoc_RefusesAnOpenDocumentWithAProductBelowZero_WhenTheParametersAsk()
        {
            using (SqlConnection conn = Open())
            {
                Execute(conn, "insert into ParamGeralDiv (DocNaoPermiteValNeg) values (0)");
                Execute(conn, "insert into MovProduto (CliFor, Tipo, Numero, Terceiro, Utilizador, Fechado, Codigo, QuantNormal) values ('C', 'FS1', '', 'C1', 'U1', 'N', 'P1', 2), ('C', 'FS1', '', 'C1', 'U1', 'N', 'P1', -3)");
                string msg = "";
                Assert.True(MainMod.VerLancamentosNegDoc(conn, "FS1", "U1", "C", "C1", false, ref msg));
                Execute(conn, "update ParamGeralDiv set DocNaoPermiteValNeg = 1");
                Assert.False(MainMod.VerLancamentosNegDoc(conn, "FS1", "U1", "C", "C1", false, ref msg));
                Assert.StartsWith("O total da quantidade de cada um dos produtos faturados não pode ser menor que zero!", msg);
                Execute(conn, "update MovProduto set QuantNormal = 1 where QuantNormal = -3");
                msg = "";
                Assert.True(MainMod.VerLancamentosNegDoc(conn, "FS1", "", "C", "", false, ref msg));
                Assert.Equal("", msg);
            }
        }

        private static void SeedCosts(SqlConnection conn, int formula, string movements)
        {
            Execute(conn, "insert into ParamGeral (FormulaPrecoMedioCusto) values (@p0)", formula);
            Execute(conn, "insert into MovProduto (Codigo, Data, AfectaStk, QuantNormal, ValorIliq, TotalDesconto, ValDespesa, CalculoFacturaDesconto) values " + movements);
        }

        [Fact]
        public void CalcPMC_Formula1_AveragesTheEntries_WithTheMovementBeingEntered()
        {
            using (SqlConnection conn = Open())
            {
                SeedCosts(conn, 1, "('P1', '2026-01-01', 'E+', 10, 100, 0, 0, 0), ('P1', '2026-01-02', 'S+', 4, 0, 0, 0, 0)");
                Assert.Equal(11, MainMod.CalcPMC(conn, "P1", "E+", 12, 10, "", 0, 0, ""), 6);
                Assert.Equal(10, MainMod.CalcPMC(conn, "P1", "E-", 10, 5, "", 0, 0, ""), 6);
            }
        }

        [Fact]
        public void CalcPMC_Formula2_MovesTheAverage_CountingSalesAndReturns()
        {
            using (SqlConnection conn = Open())
            {
                SeedCosts(conn, 2, "('P1', '2026-01-01', 'E+', 10, 100, 0, 0, 0), ('P1', '2026-01-02', 'S+', 4, 0, 0, 0, 0), ('P1', '2026-01-03', 'S-', 2, 0, 0, 0, 0)");
                Assert.Equal(11.5, MainMod.CalcPMC(conn, "P1", "E+", 13, 8, "", 0, 0, ""), 6);
                Assert.Equal(164.0 / 14, MainMod.CalcPMC(conn, "P1", "E+", 13, 8, "2026-01-02", 0, 0, ""), 6);
                Execute(conn, "insert into MovProduto (Codigo, Data, AfectaStk, QuantNormal, ValorIliq, TotalDesconto, ValDespesa, CalculoFacturaDesconto) values ('P1', '2026-01-04', 'E-', 2, 40, 0, 0, 0)");
                Assert.Equal(40.0 / 6, MainMod.CalcPMC(conn, "P1", "", 0, 0, "", 0, 0, ""), 6);
            }
        }

        [Fact]
        public void CalcPMC_Formula3_StartsAgainWhenTheStockRunsOut()
        {
            using (SqlConnection conn = Open())
            {
                SeedCosts(conn, 3, "('P1', '2026-01-01', 'E+', 10, 100, 0, 0, 0), ('P1', '2026-01-02', 'S+', 15, 0, 0, 0, 0), ('P1', '2026-01-03', 'E+', 10, 120, 0, 0, 0), ('P1', '2026-01-04', 'E-', 2, 40, 0, 0, 0)");
                Assert.Equal(10, MainMod.CalcPMC(conn, "P1", "", 0, 0, "2026-01-02", 0, 0, ""), 6);
                Assert.Equal(12, MainMod.CalcPMC(conn, "P1", "", 0, 0, "2026-01-03", 0, 0, ""), 6);
                Assert.Equal(15, MainMod.CalcPMC(conn, "P1", "E+", 0, 0, "2026-01-03", 0, 30, ""), 6);
                Assert.Equal(10, MainMod.CalcPMC(conn, "P1", "", 0, 0, "", 0, 0, ""), 6);
                Assert.Equal(3, MainMod.GetSaldoProduto(conn, "P1", ""));
            }
        }

        [Fact]
        public void ProximoNumTabTipoMov_GivesTheNextNumber_AndActTipoMovOnlyRaisesIt()
        {
            using (SqlConnection conn = Open())
            {
                Execute(conn, "insert into TabTipoMov (Codigo, Modulo, UltNumero, IncrementaMes, ControloHash) values ('FT1', 'FC', '00000041', 0, 0)");
                Assert.Equal("00000042", MainMod.ProximoNumTabTipoMov(conn, null, "FT1", "2026-03-15"));
                MainMod.ActTipoMov(conn, null, "FT1", "00000050");
                MainMod.ActTipoMov(conn, null, "FT1", "00000045");
                Assert.Equal("00000051", MainMod.ProximoNumTabTipoMov(conn, null, "FT1", "2026-03-15"));
                SqlTransaction trans = conn.BeginTransaction();
                MainMod.ActTipoMov(conn, trans, "FT1", "00000060");
                Assert.Equal("00000061", MainMod.ProximoNumTabTipoMov(conn, trans, "FT1", "2026-03-15"));
                trans.Rollback();
                Assert.Equal("00000051", MainMod.ProximoNumTabTipoMov(conn, null, "FT1", "2026-03-15"));
            }
        }

        [Fact]
        public void ProximoNumTabTipoMov_NumbersWithinTheMonth_OrWithinTheYearUnderHashControl()
        {
            using (SqlConnection conn = Open())
            {
                Execute(conn, "insert into ParamGeralDiv (NaoAlteraNumerador) values (1)");
                Execute(conn, "insert into TabTipoMov (Codigo, Modulo, UltNumero, IncrementaMes, ControloHash) values ('FM', 'FC', '00000041', 1, 0), ('FH', 'FC', '00000041', 0, 1)");
                Assert.Equal("03000001", MainMod.ProximoNumTabTipoMov(conn, null, "FM", "2026-03-15"));
                Execute(conn, "insert into MovCliente (Tipo, Numero, Ano, Data) values ('FM', '03000007', '2026', '2026-03-02'), ('FH', '00000007', '2026', '2026-03-02'), ('FH', '00000099', '2025', '2025-12-30')");
                Assert.Equal("03000008", MainMod.ProximoNumTabTipoMov(conn, null, "FM", "2026-03-15"));
                Assert.Equal("00000008", MainMod.ProximoNumTabTipoMov(conn, null, "FH", "2026-03-15"));
                Assert.Equal("00000001", MainMod.ProximoNumTabTipoMov(conn, null, "FH", "2027-01-02"));
            }
        }

        [Fact]
        public void VerDatas_RefusesEmptyInvalidAndClosedDates()
        {
            using (SqlConnection conn = Open())
            {
                Execute(conn, "insert into ParamGeral (AnoCalculo, DataEmAberto) values ('2026', '2026-02-01')");
                Assert.True(MainMod.VerDatas(conn, "2026-05-10"));
                Assert.False(MainMod.VerDatas(conn, " "));
                Assert.False(MainMod.VerDatas(conn, "2026-13-45"));
                Assert.False(MainMod.VerDatas(conn, "2025-12-31"));
                Assert.False(MainMod.VerDatas(conn, "2026-01-15"));
            }
        }

        [Fact]
        public void ControloNumeroData_RefusesALaterDateOrHigherNumber_AndAnUnknownType()
        {
            using (SqlConnection conn = Open())
            {
                Execute(conn, "insert into TabTipoMov (Codigo, Modulo) values ('FT1', 'FC')");
                Execute(conn, "insert into MovCliente (Tipo, Numero, Ano, Data) values ('FT1', '00000005', '2026', '2026-03-10')");
                Assert.True(MainMod.ControloNumeroData(conn, null, "FT1", "00000006", "2026-03-12"));
                Assert.False(MainMod.ControloNumeroData(conn, null, "FT1", "00000006", "2026-03-01"));
                Assert.False(MainMod.ControloNumeroData(conn, null, "FT1", "00000004", "2026-03-15"));
                Assert.Equal("Tipo de Movimento não Encontrado!", Assert.Throws<Exception>(() => MainMod.ControloNumeroData(conn, null, "XX", "00000001", "2026-03-15")).Message);
            }
        }

        [Fact]
        public void GetServerData_WithTheTime_GivesTheServersClock()
        {
            using (SqlConnection conn = Open())
            {
                DateTime now = DateTime.ParseExact(MainMod.GetServerData(conn, true), "yyyy-MM-dd HH:mm:ss", null);
                Assert.InRange((DateTime.Now - now).TotalSeconds, -5, 60);
            }
        }

        private static void SeedFiscal(SqlConnection conn, string pais, int limites, int retalhista)
        {
            Execute(conn, "insert into ParamGeral (PaisEmpresa, FS_AplicaLimites, Retalhista, FS_LimiteBens, FS_LimiteBensServicos) values (@p0, @p1, @p2, 1000, 100)", pais, limites, retalhista);
            Execute(conn, "insert into TabTipoMov (Codigo, Modulo, TipoMovClassifica) values ('FS', 'FC', 'FS'), ('FT', 'FC', 'FT'), ('VD', 'FC', 'VD'), ('NC', 'CL', ''), ('ST', 'ST', '')");
            Execute(conn, "insert into Clientes (Codigo, Descricao, Diversos, SujeitoPassivo) values ('C0', 'Consumidor', 0, 0), ('C1', 'Empresa', 0, 1), ('CD', 'Diversos', 1, 0)");
            Execute(conn, "insert into TabIva (Codigo, Taxa, IvaServicos) values ('23', 23, 0), ('SV', 23, 1)");
        }

        [Fact]
        public void FiscalRules_ForACompanyInPortugal_ApplyTheSimplifiedInvoiceLimits()
        {
            using (SqlConnection conn = Open())
            {
                SeedFiscal(conn, "PT", 1, 1);
                double bens = 0, servicos = 0;
                bool isFs = false;
                Assert.True(MainMod.CheckPaisEmpresa(conn));
                Assert.True(MainMod.UsaLimitesFS(conn));
                Assert.True(MainMod.CheckRetalhista(conn, ref bens, ref servicos));
                Assert.Equal(new[] { 1000.0, 100.0 }, new[] { bens, servicos });
                Assert.True(MainMod.VerSePedeSujeitoPassivo(conn, "FS", ref isFs));
                Assert.True(isFs);
                int sujeito = -1;
                string msg = "";
                Assert.True(MainMod.CheckLimitesFS(conn, "FS", "C0", "23", "", "", "", 900, ref sujeito, ref msg));
                Assert.Equal(0, sujeito);
                Assert.False(MainMod.CheckLimitesFS(conn, "FS", "C0", "23", "", "", "", 1001, ref sujeito, ref msg));
            }
        }

        [Fact]
        public void ValidaTipoClassifica_RefusesUnclassifiedAndOutOfTimeTypes()
        {
            using (SqlConnection conn = Open())
            {
                SeedFiscal(conn, "PT", 1, 1);
                string msg = "";
                Assert.True(MainMod.ValidaTipoClassifica(conn, "FT", "2026", ref msg));
                Assert.True(MainMod.ValidaTipoClassifica(conn, "ST", "2026", ref msg));
                Assert.False(MainMod.ValidaTipoClassifica(conn, "NC", "2026", ref msg));
                Assert.False(MainMod.ValidaTipoClassifica(conn, "FS", "2012", ref msg));
                Assert.Contains("fatura simplificada só podem ser movimentados a partir de 1 de Janeiro de 2013", msg);
                Assert.False(MainMod.ValidaTipoClassifica(conn, "VD", "2013", ref msg));
                Assert.Contains("só podem ser movimentados até 31 de Dezembro de 2012", msg);
                Execute(conn, "update ParamGeral set PaisEmpresa = 'CV'");
                Assert.True(MainMod.ValidaTipoClassifica(conn, "NC", "2026", ref msg));
            }
        }

        [Theory]
        [InlineData("CV", 1, 1)]
        [InlineData("PT", 0, 1)]
        [InlineData("PT", 1, 0)]
        public void VerSePedeSujeitoPassivo_AsksNothing_InCapeVerde_WithoutLimits_OrOfANonRetailer(string pais, int limites, int retalhista)
        {
            using (SqlConnection conn = Open())
            {
                SeedFiscal(conn, pais, limites, retalhista);
                double bens = 0, servicos = 0;
                bool isFs = false;
                Assert.Equal(pais == "PT", MainMod.CheckPaisEmpresa(conn));
                Assert.Equal(limites == 1, MainMod.UsaLimitesFS(conn));
                Assert.Equal(retalhista == 1, MainMod.CheckRetalhista(conn, ref bens, ref servicos));
                Assert.False(MainMod.VerSePedeSujeitoPassivo(conn, "FS", ref isFs));
            }
        }

        [Theory]
        [InlineData("CV", 1)]
        [InlineData("PT", 0)]
        public void CheckLimitesFS_LimitsNothing_InCapeVerde_OrWithoutLimits(string pais, int limites)
        {
            using (SqlConnection conn = Open())
            {
                SeedFiscal(conn, pais, limites, 1);
                int sujeito = -1;
                string msg = "";
                Assert.True(MainMod.CheckLimitesFS(conn, "FS", "C0", "23", "", "", "", 5000, ref sujeito, ref msg));
            }
        }

        [Theory]
        [InlineData("C0", -1, "23", 900, true, "")]
        [InlineData("C0", -1, "23", 1001, false, "Bens a Sujeitos não passivos é de 1,000.00!")]
        [InlineData("C1", -1, "23", 101, false, "Faturas Simplificadas é de 100.00!")]
        [InlineData("C0", -1, "SV", 101, false, "Bens / Serviços é de 100.00")]
        [InlineData("CD", -1, "23", 50, false, "Não indicou se o cliente é sujeito passivo!")]
        [InlineData("CD", 0, "23", 900, true, "")]
        [InlineData("XX", -1, "23", 50, false, "")]
        public void CheckLimitesFS_ForARetailer_LimitsByTaxablePersonAndServices(string cliente, int sujeito, string tabIva, double total, bool passes, string message)
        {
            using (SqlConnection conn = Open())
            {
                SeedFiscal(conn, "PT", 1, 1);
                string msg = "";
                Assert.Equal(passes, MainMod.CheckLimitesFS(conn, "FS", cliente, tabIva, "", "", "", total, ref sujeito, ref msg));
                Assert.Contains(message, msg);
            }
        }

        [Fact]
        public void CheckLimitesFS_ForANonRetailer_LimitsByGoodsAndServices()
        {
            using (SqlConnection conn = Open())
            {
                SeedFiscal(conn, "PT", 1, 0);
                int sujeito = -1;
                string msg = "";
                Assert.False(MainMod.CheckLimitesFS(conn, "FS", "C0", "23", "", "", "", 101, ref sujeito, ref msg));
                Assert.StartsWith("O Limite máximo para emissão de faturas simplificadas é de 100.00!", msg);
            }
        }

        [Fact]
        public void Arredonda_Valores_RoundsAsTheEntityAsks_CappedByTheGeneralDecimals()
        {
            using (SqlConnection conn = Open())
            {
                Execute(conn, "insert into Clientes (Codigo, DecValor, ArreValor, DecIva, ArreIva, DecMerLin, ArreMerLin, DecTotalGeral, ArreTotalGeral) values ('C1', 2, 1, 3, 2, 4, 1, 2, 1)");
                Execute(conn, "insert into Fornece (Codigo, DecValor, ArreValor) values ('F1', 1, 3)");
                Assert.Equal(2.35, MainMod.Arredonda_Valores(conn, "C", "C1", 2.345, MainMod.TipoArredondamento.Valor_Iliquido, 4, false));
                Assert.Equal(2.345, MainMod.Arredonda_Valores(conn, "C", "C1", 2.3456, MainMod.TipoArredondamento.Valor_IVA, 4, false));
                Assert.Equal(2.34, MainMod.Arredonda_Valores(conn, "C", "C1", 2.3456, MainMod.TipoArredondamento.Valor_IVA, 2, false));
                Assert.Equal(-1.12, MainMod.Arredonda_Valores(conn, "C", "C1", -1.125, MainMod.TipoArredondamento.Valor_IVA, 2, false));
                Assert.Equal(2.3456, MainMod.Arredonda_Valores(conn, "C", "C1", 2.3456, MainMod.TipoArredondamento.ValorProdutos_Iliquido, 4, false));
                Assert.Equal(2.35, MainMod.Arredonda_Valores(conn, "C", "C1", 2.3456, MainMod.TipoArredondamento.ValorProdutos_Iliquido, 4, true));
                Assert.Equal(2.4, MainMod.Arredonda_Valores(conn, "F", "F1", 2.31, MainMod.TipoArredondamento.Valor_Iliquido, 4, false));
                Assert.Equal(2.31, MainMod.Arredonda_Valores(conn, "C", "C9", 2.31, MainMod.TipoArredondamento.Valor_Iliquido, 4, false));
            }
        }
    }
}
