/*
 * Shared static helpers for a sales and stock service: one setting read from an XML file under
 * common application data, connection strings, lenient number and date conversion, and SQL Server
 * lookups of prices, discounts, sellers, VAT tables, stock and average cost through connections
 * the caller passes in already open (VerTabDescontos opens its own). Document numbers are
 * zero-padded eight-character strings, so text order is number order. GeraHash checks that order
 * through ControloNumeroData and chains an RSA-SHA1 signature to the previous document's hash.
 * Simplified-invoice rules build on CheckPaisEmpresa, UsaLimitesFS and CheckRetalhista, and image
 * helpers close the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.ServiceProcess;
using System.Linq;

using EncDec;
using Plasmoid.Extensions;

namespace VerbaPadServiceConfig
{
    public static class MainMod
    {
        /// <summary>
        /// Semicolon-separated list of company country codes for which the simplified-invoice
        /// checks are skipped. CheckPaisEmpresa splits it with empty entries removed, so the
        /// trailing semicolon adds no empty code, and compares each entry with the upper-cased
        /// PaisEmpresa value.
        /// </summary>
        private const string ListaPaisesIgnoraFS = "CV;";
        public static int Timeout_Licencas_Segs = 30;
        /// <summary>
        /// Movement-version threshold used by GeraHashJalridor. The comparison is string CompareTo,
        /// not numeric, so version strings must keep this fixed width of zero-padded digits for
        /// 'greater or equal' to mean a newer version. VersaoMov at or above it goes to
        /// NewHashJalridor, and anything below it goes to the older signed field list.
        /// </summary>
        private const string VersaoAssina = "000100000211";

        /// <summary>
        /// Holder for one VAT bracket's totals: table code, rate, taxable base (Incidencia),
        /// discount, tax value and exemption reason, all defaulting to empty or zero.
        /// </summary>
        public class TotaisIva
        {
            public string Tabela = "";
            public double Taxa = 0.0;
            public double Incidencia = 0.0;
            public double Desconto = 0.0;
            public double Valor = 0.0;
            public string MotivoIse = "";

            public TotaisIva()
            {
            }
        }

        /// <summary>
        /// Groups reservations under one customer code. The list is created with the object, so Add
        /// works on every instance; the two-argument constructor starts the list with one
        /// reservation.
        /// </summary>
        public class CliDocAbertoReservas
        {
            public string Cliente = "";
            public List<Reservas> Res = new List<Reservas>();

            public CliDocAbertoReservas()
            {
            }

            public CliDocAbertoReservas(string iCliente)
            {
                Cliente = iCliente;
            }

            public CliDocAbertoReservas(string iCliente, Reservas iRes)
            {
                Cliente = iCliente;
                Res.Add(iRes);
            }
        }

        /// <summary>
        /// One reservation record; date and time are kept as plain strings and are not parsed here.
        /// </summary>
        public class Reservas
        {
            public string Data = "";
            public string Hora = "";
            public string Descricao = "";
            public string Contacto = "";
            public int NumPessoas = 0;

            public Reservas()
            {
            }
        }

        /// <summary>
        /// Flat record of a product's pricing, VAT, stock and cost data. PrecoVenda1 to PrecoVenda4
        /// carry the same numbering as the Produtos.PrecoVenda{n} columns that GetPrecoPro selects
        /// by price-list number.
        /// </summary>
        public class ProdutoComposicao
        {
            public string Produto = "";

            public string ProdutoDesc = "";

            public string IvaTab = "";

            public double IvaTaxa = 0d;

            public int IvaInc = 0;

            public string UnidadeVenda = "";

            public string Vendedor = "";

            public double PrecoVenda1 = 0d;

            public double PrecoVenda2 = 0d;

            public double PrecoVenda3 = 0d;

            public double PrecoVenda4 = 0d;

            public int CtrlExistencia = 0;

            public double Preco = 0d;

            public double PrecoAplic = 0d;

            public double Existencia = 0d;

            public string PrecoVigoraComp = "";

            public double PrecoValor = 0d;

            public string PVP = "";

            public double QtyCtrl = 0d;

            public double Quantidade = 0d;

            public string Observa = "";

            public int ProServico = 0;

            public double ProTaxaIRS = 0d;

            public string Fornece = "";

            public int ImpCopa = 0;

            public double UltPrecoCompra = 0.0;

            public double UltPrecoCusto = 0.0;

            public double PrecoMedioCusto = 0.0;

            public ProdutoComposicao()
            {
            }
        }

        /// <summary>
        /// Waits by looping on DateTime.Now until at least milisecs milliseconds have passed since
        /// entry. The calling thread does nothing else for the whole interval, and zero or a
        /// negative value returns immediately. Local wall time is compared, so a change to the
        /// system clock during the wait shortens or lengthens it.
        /// </summary>
        public static void Espera(double milisecs)
        {
            DateTime now = DateTime.Now;
            while ((DateTime.Now - now).TotalMilliseconds < milisecs)
            {

            }
        }

        /// <summary>
        /// Process-wide list of ListaLics entries, shared by every caller of this static class for
        /// the life of the process.
        /// </summary>
        public static List<ListaLics> m_listaLics = new List<ListaLics>();

        /// <summary>
        /// Process-wide list of Terminal entries, shared in the same way.
        /// </summary>
        public static List<Terminal> m_listaTerminais = new List<Terminal>();

        /// <summary>
        /// Pairs a licence object with an identifier; the constructor stamps lastCheckin with the
        /// local time of creation.
        /// </summary>
        public class ListaLics
        {
            public CVerbaPadLic lic;
            public string id;
            public DateTime lastCheckin;

            public ListaLics(CVerbaPadLic l, string i)
            {
                lic = l;
                id = i;
                lastCheckin = DateTime.Now;
            }
        }

        public class Terminal
        {
            private string id = "";
            private DateTime lastcheckin;

            public Terminal()
            {
            }
        }

        /// <summary>
        /// Scoring slot used by VerTabDescontos for one TabDescontos row: zero holds the span in
        /// days, dois the span in hours and um the row's NumRegisto. The selection loop picks the
        /// slot whose day and hour scores are both smallest, so int.MaxValue in zero or dois keeps
        /// a slot out of the running.
        /// </summary>
        public class TabDescontosArray
        {
            public int zero;
            public int um;
            public int dois;

            public TabDescontosArray()
            {
            }

            public TabDescontosArray(int iZero, int iUm, int iDois)
            {
                zero = iZero;
                um = iUm;
                dois = iDois;
            }
        }

        /// <summary>
        /// Describes one column of the text that NewHashJalridor encrypts. SelectField is the SQL
        /// expression and RecordField the name used to read it back from the reader. FormatValue
        /// routes numbers through CurToSQL, and a non-empty FormatDate routes values through
        /// drDateTime. CampoLinhas marks per-line (MovProduto) columns, which are written once per
        /// row rather than once per document, and NomeCampo is a display label.
        /// </summary>
        public class udtHashField
        {
            public string SelectField = "";
            public bool FormatValue = false;
            public string FormatDate = "";
            public string RecordField = "";
            public bool CampoLinhas = false;
            public string NomeCampo = "";

            public udtHashField()
            {
            }
        }

        /// <summary>
        /// Returns the text of the 'filepath' element from the service configuration file, or an
        /// empty string when the file, the folder or the element is missing.
        /// </summary>
        public static string GetServerBasePath()
        {
            return ReadConfigura("filepath");
        }

        /// <summary>
        /// Finds the configuration folder pair under CommonApplicationData by case-insensitive
        /// name, creating either level when it is absent. It then streams the service's XML
        /// configuration file and returns the text of the first element whose lower-cased name
        /// matches nodename. Every failure, from folder access to XML parse errors, ends in an
        /// empty string rather than an exception, so callers cannot tell a missing file from a
        /// missing element.
        /// </summary>
        public static string ReadConfigura(string nodename)
        {
            // Element names are lower-cased as they are read, so lower-casing the requested name
            // makes the match case-insensitive: 'FilePath' finds <filepath>.
            nodename = nodename.ToLower();
            string result = "";
            DirectoryInfo dirCommonApp = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            DirectoryInfo dirOut = null;
            try
            {
                IEnumerable<DirectoryInfo> directories = dirCommonApp.GetDirectories();
                DirectoryInfo dirJalridor = null;
                // The loop does not stop at a match, so if two folders differ only in case, the
                // last one enumerated is used.
                foreach (DirectoryInfo dir in directories)
                {
                    if (dir.Name.ToLower() == "jalridor")
                    {
                        dirJalridor = dir;
                    }
                }
                // Creating the folder on first use means later runs find it even before any
                // configuration file exists.
                if (dirJalridor == null)
                {
                    dirJalridor = dirCommonApp.CreateSubdirectory("Jalridor");
                }
                directories = dirJalridor.GetDirectories();
                foreach (DirectoryInfo dir in directories)
                {
                    if (dir.Name.ToLower() == "verbapadservice")
                    {
                        dirOut = dir;
                    }
                }
                if (dirOut == null)
                {
                    dirOut = dirJalridor.CreateSubdirectory("VerbaPadService");
                }
            }
            catch
            {
            }
            // If the folder lookup above failed, dirOut is still null and dirOut.FullName below
            // throws. That lands in this method's last catch, which returns the empty result.
            XmlTextReader xmlTextReader = null;
            try
            {
                // The path is joined with a backslash, so the file name is resolved the Windows
                // way.
                xmlTextReader = new XmlTextReader(string.Format("{0}\\VerbaPadServiceConfig.xml", dirOut.FullName));
                // With no resolver, the reader does not fetch external resources such as a DTD
                // referenced by the file.
                xmlTextReader.XmlResolver = null;
                string sNode;
                string sNodeValue;
                sNode = (sNodeValue = "");
                // bNodeStarted and bHasNodeValue pair the most recent element name with the next
                // text node. Both are reset once a pair is complete, so a value is never matched
                // with a later element's name.
                bool bNodeStarted = false;
                bool bHasNodeValue = false;
                while (xmlTextReader.Read())
                {
                    try
                    {
                        // Only Element and Text nodes change state. CDATA sections, whitespace and
                        // end tags are ignored, so a value written inside CDATA is never returned.
                        // With nested elements, the innermost element before the text is the one
                        // matched: <a><filepath>x</filepath></a> yields x for 'filepath' but
                        // nothing for 'a'.
                        switch (xmlTextReader.NodeType)
                        {
                            case XmlNodeType.Element:
                                bNodeStarted = true;
                                sNode = xmlTextReader.Name.ToLower();
                                break;
                            case XmlNodeType.Text:
                                bHasNodeValue = true;
                                sNodeValue = xmlTextReader.Value;
                                break;
                        }
                        // The break leaves the while loop, so the first matching element wins and
                        // later duplicates are ignored. Trace for <filepath>abc</filepath>: the
                        // Element node sets sNode to 'filepath', the Text node sets the value and
                        // its flag, and this test then returns 'abc'.
                        if (sNode == nodename && bHasNodeValue)
                        {
                            result = sNodeValue;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // An element without text keeps bNodeStarted set until some text arrives. The
                    // next Element node simply overwrites sNode, so the text is attributed to the
                    // most recent element.
                    if (bNodeStarted && bHasNodeValue)
                    {
                        bNodeStarted = false;
                        bHasNodeValue = false;
                        sNode = (sNodeValue = "");
                    }
                }
                // The reader is closed here on the normal path and in the catch on the error path.
                xmlTextReader.Close();
            }
            catch (Exception)
            {
                if (xmlTextReader != null)
                {
                    xmlTextReader.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a fixed single-key data-source string for a file under c:\temp; string.Format
        /// with no arguments returns the text unchanged.
        /// </summary>
        internal static string ConnStrDB()
        {
            return string.Format("Data Source=c:\\temp\\Teste.db3;");
        }

        /// <summary>
        /// Builds a single-key data-source string around filename exactly as given.
        /// </summary>
        internal static string ConnStrDB(string filename)
        {
            return string.Format("Data Source={0};", filename);
        }

        internal static string ConnStrDBConfig()
        {
            return "";
        }

        /// <summary>
        /// Builds a SQL Server login connection string from its parts, inserted as given, with a
        /// five-second connect timeout. Opening therefore fails after about five seconds when the
        /// server cannot be reached. VerTabDescontos builds all three of its connections with this.
        /// </summary>
        internal static string ConnStrManual(string server, string dbname, string login, string password)
        {
            string result = string.Format("Data Source={0};Initial Catalog={1};User ID={2};password={3};Connect Timeout={4}", server, dbname, login, password, 5);
            return result;
        }

        /// <summary>
        /// Converts any value to double through its ToString text and returns 0 when nothing
        /// parses. A direct parse with the current culture is tried first. Only if that fails is
        /// the text rebuilt from its digits, with '-' turned into the culture's negative sign and
        /// '.' into the culture's decimal separator; every other character is dropped. DBNull gives
        /// '' and so 0. A null value throws NullReferenceException, because ToString runs outside
        /// the try.
        /// </summary>
        internal static double drdouble(object value)
        {
            string text = value.ToString();
            try
            {
                // The first parse uses the current culture with default styles, which allow group
                // separators. In a culture whose group separator is '.', text like '1.234' is
                // therefore read as 1234, and the rebuild below never runs.
                double.Parse(text);
            }
            catch
            {
                // Example in a culture with ',' as decimal separator: '12.50 EUR' fails the first
                // parse. The rebuild keeps '1' and '2', turns '.' into ',', keeps '5' and '0' and
                // drops the rest, giving '12,50' and so 12.5.
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    string text2 = text.Substring(i, 1);
                    try
                    {
                        // int.Parse on a one-character string succeeds exactly for a digit, so the
                        // exception is what separates digits from everything else.
                        int.Parse(text2);
                        stringBuilder.Append(text2);
                    }
                    catch
                    {
                        if (text2.Equals("-"))
                        {
                            stringBuilder.Append(CultureInfo.CurrentCulture.NumberFormat.NegativeSign);
                        }
                        else if (text2.Equals("."))
                        {
                            stringBuilder.Append(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                        }
                    }
                }
                text = stringBuilder.ToString();
            }
            double result = 0.0;
            try
            {
                result = double.Parse(text);
            }
            catch (Exception)
            {
                result = 0.0;
            }
            return result;
        }

        /// <summary>
        /// Parses the value's text as an int with the current culture and returns 0 on any failure.
        /// That includes null (the NullReferenceException is caught), DBNull (empty text) and any
        /// non-integral text such as '3.7'. A double passed in therefore keeps its value only when
        /// it is whole; VerTabDescontos passes TimeSpan totals through here, and they come back as
        /// 0 unless whole.
        /// </summary>
        internal static int drint(object value)
        {
            int result = 0;
            try
            {
                result = int.Parse(value.ToString());
            }
            catch (Exception)
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Reads a date laid out as four year digits, one separator, two month digits, one
        /// separator and two day digits; the separator characters are skipped, not checked. Text
        /// shorter than ten characters throws ArgumentOutOfRangeException from Substring. A part
        /// that does not parse becomes 0 through drint, which makes the DateTime constructor throw
        /// for month or day 0.
        /// </summary>
        internal static DateTime AMD2DateTime(string DataAMD)
        {
            int num = drint(DataAMD.Substring(0, 4));
            int num2 = drint(DataAMD.Substring(5, 2));
            int num3 = drint(DataAMD.Substring(8, 2));
            DateTime result = new DateTime(num, num2, num3);
            return result;
        }

        /// <summary>
        /// Parses with the current culture and returns default(DateTime), i.e. DateTime.MinValue,
        /// when the text does not parse, including for DBNull and null. NewHashJalridor formats
        /// that default value into its dump when a date column is empty.
        /// </summary>
        internal static DateTime drDateTime(object value)
        {
            DateTime result = default(DateTime);
            try
            {
                result = DateTime.Parse(value.ToString());
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Joins date and time with a space and parses the result with the current culture.
        /// DateTime.MinValue comes back on failure, so callers cannot tell a bad value from
        /// MinValue itself.
        /// </summary>
        internal static DateTime drDateTime(string data, string hora)
        {
            string text = string.Format("{0} {1}", data, hora);
            DateTime result = default(DateTime);
            try
            {
                result = DateTime.Parse(text);
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Returns false, with msg set, when any product on a document's open lines would total a
        /// negative quantity. The check only runs when ParamGeralDiv.DocNaoPermiteValNeg is
        /// non-zero. A zero, a missing row (drint of null gives 0) or an empty value returns true
        /// at once; an error reading the flag is swallowed and the check runs anyway.
        /// </summary>
        internal static bool VerLancamentosNegDoc(SqlConnection conn, string Tipo, string Utilizador, string CliFor, string Terceiro, bool ContaSelectFecha, ref string msg)
        {
            try
            {
                SqlCommand objeto = new SqlCommand();
                objeto.Connection = conn;
                objeto.CommandText = "Select IsNull(DocNaoPermiteValNeg,0) as DocNaoPermiteValNeg from ParamGeralDiv";
                int num = drint(objeto.ExecuteScalar());
                if (num == 0)
                {
                    objeto.Dispose();
                    return true;
                }
            }
            catch
            {
            }
            // Open lines are those with an empty numero and fechado other than 'S'. They are
            // grouped per product code, and only groups whose QuantNormal sum is below zero
            // survive the HAVING clause, so reading a single row is enough to fail.
            bool result = true;
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("Select distinct Codigo, Sum(QuantNormal) as Quant ");
            stringBuilder.Append("From MovProduto With (NoLock) ");
            stringBuilder.Append("where MovProduto.NumRegisto > 0 ");
            // The Terceiro and Utilizador filters apply only when the values are non-blank; a
            // blank value widens the check to every third party or user.
            if (Terceiro.Trim().Length > 0)
            {
                stringBuilder.Append("and MovProduto.Terceiro= @Terceiro ");
            }
            stringBuilder.Append("and MovProduto.CliFor=@CliFor ");
            stringBuilder.Append("and MovProduto.Tipo=@Tipo and MovProduto.numero='' ");
            if (Utilizador.Trim().Length > 0)
            {
                stringBuilder.Append("and MovProduto.Utilizador=@Utilizador ");
            }
            stringBuilder.Append("and MovProduto.fechado<>'S' ");
            // With ContaSelectFecha, only lines flagged SelecFecha = 1 count, which narrows the
            // check to the lines picked for closing.
            if (ContaSelectFecha)
            {
                stringBuilder.Append("and MovProduto.SelecFecha = 1 ");
            }
            stringBuilder.Append("Group By Codigo ");
            stringBuilder.Append("Having Sum(QuantNormal) < 0 ");
            SqlCommand objeto2 = new SqlCommand();
            objeto2.Connection = conn;
            // All four parameters are added whatever the text contains, and the server ignores
            // declared parameters that the statement does not reference. Values longer than the
            // declared sizes are cut to those sizes when sent.
            objeto2.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = Terceiro;
            objeto2.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = CliFor;
            objeto2.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            objeto2.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            objeto2.CommandText = stringBuilder.ToString();
            SqlDataReader sqlDataReader = objeto2.ExecuteReader();
            // Any row means at least one product code sums below zero. The message is fixed
            // Portuguese text and names no product.
            if (sqlDataReader.Read())
            {
                result = false;
                msg = string.Format("O total da quantidade de cada um dos produtos faturados não pode ser menor que zero!\r\nEste controlo é feito ao abrigo do Ofício Circulado 50.001/2013.");
            }
            sqlDataReader.Close();
            sqlDataReader.Dispose();
            objeto2.Dispose();
            return result;
        }

        /// <summary>
        /// Rounds with rule 1 (half up on the last digit, see the three-argument overload) to the
        /// given number of decimals.
        /// </summary>
        internal static double ArredondaVal(double valor, int decimais)
        {
            return ArredondaVal(valor, decimais, 1);
        }

        /// <summary>
        /// Rounds curVal to CasasDec decimals by working on the text of the value. Tipo, read
        /// through drint, picks the rule: 1 rounds halves up, 2 truncates, 3 rounds up whenever a
        /// non-zero digit is dropped, 4 returns the value unchanged, and any other value truncates
        /// like 2. A value with no more decimals than requested comes back unchanged, so rounding
        /// never adds precision. CasasDec and Tipo may both arrive as raw database values, as
        /// Arredonda_Valores passes them.
        /// </summary>
        internal static double ArredondaVal(double curVal, object CasasDec, object Tipo)
        {
            string strDecimais = "";
            int intDecimaisValor = 0;
            double curResto = 0.0;
            double curDecimais = 0.0;
            string strInteiro = "";
            string strValor = "";
            int intCasas = drint(CasasDec);
            int intTipo = drint(Tipo);
            if (intTipo == 4)
            {
                return curVal;
            }
            // The integer part and the shortest round-trip text ('R') are compared by length to
            // count decimals. Example: 12.345 gives '12' and '12.345', so 6 - 2 - 1 = 3 decimals.
            // A whole 12 gives '12' and '12', so -1, which the next lines treat as already
            // rounded.
            strInteiro = Convert.ToString(System.Math.Truncate(curVal)).Trim();
            strValor = curVal.ToString("R");
            intDecimaisValor = strValor.Length - strInteiro.Length - 1;
            // Capping intCasas at the available decimals makes the equality test below catch every
            // value that needs no rounding, including whole numbers (intDecimaisValor -1).
            if (intCasas > intDecimaisValor)
            {
                intCasas = intDecimaisValor;
            }
            if (intDecimaisValor == intCasas)
            {
                return curVal;
            }
            // strDecimais holds all the decimal digits, curDecimais the kept ones as a number and
            // curResto the dropped ones. For 12.345 with 2 places these are '345', 34 and 5.
            strDecimais = strValor.Substring(strValor.Length - intDecimaisValor);
            curDecimais = drdouble(strDecimais.Substring(0, intCasas));
            curResto = Convert.ToDouble(strDecimais.Substring(intCasas, intDecimaisValor - intCasas));
            if (intCasas > 0)
            {
                if (intTipo == 1)
                {
                    // When the last decimal digit is 5, the value is nudged by one unit just
                    // beyond the kept places before Math.Round. Math.Round rounds halves to even
                    // by default, and its input may sit just below the half in binary. Example:
                    // 12.345 with 2 places adds 0.001, giving 12.346, which rounds to 12.35. The
                    // test looks at the final digit of all the decimals, not the first dropped
                    // one, so 12.3415 is nudged too but still rounds to 12.34.
                    if (strDecimais.EndsWith("5"))
                    {
                        // Zerar('1', intCasas + 1, '0') builds '001' for 2 places, which becomes
                        // '0.001'. The culture's separator then replaces '.' so drdouble can parse
                        // it directly.
                        string strAcerto = Zerar("1", intCasas + 1, "0");
                        strAcerto = string.Format("0.{0}", strAcerto);
                        string numberDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                        strAcerto = strAcerto.Replace(".", numberDecimalSeparator);
                        curVal += drdouble(strAcerto);
                    }
                    return System.Math.Round(curVal, intCasas);
                }
                if (intTipo == 2)
                {
                    // Truncation rebuilds '<integer>.<kept digits>' and parses it; 12.349 with 2
                    // places gives '12.34'.
                    return drdouble(string.Format("{0}.{1}", strInteiro, strDecimais.Substring(0, intCasas)));
                }
                if (intTipo == 3)
                {
                    // Rounding up adds one to the kept digits whenever anything non-zero was
                    // dropped. Example: 12.341 with 2 places turns 34 into 35, padded to '35', so
                    // the result is 12.35. When the increment carries over, as in 12.995 where 99
                    // becomes 100, the rightmost two digits '00' read as 0 and the integer part is
                    // increased instead, giving 13.
                    if (curResto > 0.0)
                    {
                        curDecimais += 1.0;
                        if (Convert.ToDouble(Right_String(Zerar(curDecimais.ToString(), intCasas, "0"), intCasas)) == 0.0)
                        {
                            curDecimais = 0.0;
                            return drdouble(string.Format("{0}.{1}", Convert.ToDouble(strInteiro) + 1.0, curDecimais));
                        }
                    }
                    // Zerar pads the kept digits back to intCasas places. For 12.049 rounded up, 4
                    // becomes 5 and is written '05', so the result is 12.05 and not 12.5.
                    return drdouble(string.Format("{0}.{1}", Convert.ToDouble(strInteiro), Zerar(curDecimais.ToString(), intCasas, "0")));
                }
                // Any other Tipo except 4 truncates like rule 2, but through the padded kept
                // digits.
                return drdouble(string.Format("{0}.{1}", Convert.ToDouble(strInteiro), Zerar(curDecimais.ToString(), intCasas, "0")));
            }
            // From here on, intCasas is 0: the value has decimals and is rounded to a whole
            // number.
            if (intTipo == 1)
            {
                // Only an exact .5 is nudged by 0.01, so that Math.Round, which rounds halves to
                // even, goes up: 2.5 becomes 2.51 and then 3, where plain Math.Round(2.5) gives 2.
                // Values such as 2.55 go to Math.Round directly.
                if (strDecimais == "5")
                {
                    curVal += 0.01;
                }
                return System.Math.Round(curVal, intCasas);
            }
            if (intTipo == 2)
            {
                // With zero places the kept digits are empty, so '12.' is parsed, which gives 12.
                return drdouble(string.Format("{0}.{1}", strInteiro, strDecimais.Substring(0, intCasas)));
            }
            if (intTipo == 3)
            {
                // With zero places curDecimais is 0, so any dropped digit adds one to the integer
                // part: 12.3 becomes 13.
                if (curResto > 0.0)
                {
                    return drdouble(string.Format("{0}.{1}", strInteiro, curDecimais)) + 1;
                }
                return drdouble(string.Format("{0}.{1}", strInteiro, curDecimais));
            }
            return drdouble(string.Format("{0}.{1}", strInteiro, curDecimais));
        }

        /// <summary>
        /// Returns the last comp characters. It throws when comp exceeds the length, which the
        /// Zerar padding before each call in ArredondaVal prevents.
        /// </summary>
        private static string Right_String(string str, int comp)
        {
            string result = "";
            result = str.Substring(str.Length - comp);
            return result;
        }

        /// <summary>
        /// Writes each character's code as lowercase hex with at least two digits, so 'AB' becomes
        /// '4142'. Codes above 0xFF produce more digits ('€' gives '20ac'), so the output is not a
        /// fixed two characters per input character.
        /// </summary>
        public static string ConvertToHex(string asciiString)
        {
            string text = "";
            foreach (char c in asciiString)
            {
                int i = c;
                text += string.Format("{0:x2}", Convert.ToUInt32(i.ToString()));
            }
            return text;
        }

        /// <summary>
        /// Selects which decimals and rounding-type column pair Arredonda_Valores reads from the
        /// customer or supplier row. Values start at 1 and rise by one in declaration order.
        /// </summary>
        public enum TipoArredondamento
        {
            Valor_Iliquido = 1,
            Valor_Desconto,
            Valor_IVA,
            ValorProdutos_Iliquido,
            ValorProdutos_Desconto,
            ValorProdutos_IVA,
            Total_Iliquido,
            Total_Desconto,
            Total_IVA,
            Total_Total
        }

        /// <summary>
        /// Rounds a value using the decimals and rounding type configured on one customer
        /// (strCliFor 'C', in any case) or supplier (anything else). The enum chooses which column
        /// pair to read. The decimals are then capped at Config_DecimaisGeral and handed, with the
        /// type, to ArredondaVal. When the entity has no row, the value comes back unrounded.
        /// </summary>
        internal static double Arredonda_Valores(SqlConnection conn, string strCliFor, string strEntidade, double curValor_a_Arredondar, MainMod.TipoArredondamento intTipoArredonda, int Config_DecimaisGeral, bool MarteladaIvaInc)
        {
            double result = 0.0;
            string text = "";
            if (strCliFor.ToUpper() == "C")
            {
                text = "clientes";
            }
            else
            {
                text = "fornece";
            }
            result = curValor_a_Arredondar;
            SqlCommand objeto = new SqlCommand();
            objeto.Connection = conn;
            // Only the table name is formatted into the text, and it can only be one of the two
            // fixed names chosen above; the entity code goes in as a parameter.
            objeto.CommandText = string.Format("Select decvalor,arrevalor,decdesc,arredesc,deciva,arreiva,decmerlin,arremerlin,decdesclin,arredesclin,decivalin,arreivalin,decmergeral,arremergeral,decdescgeral,arredescgeral,decivageral,arreivageral,dectotalgeral,arretotalgeral from {0}  where codigo=@codigo", text);
            objeto.Parameters.Add("@codigo", SqlDbType.NVarChar, 10).Value = strEntidade;
            SqlDataReader sqlDataReader = objeto.ExecuteReader();
            if (sqlDataReader.Read())
            {
                object value = 0;
                object curVal = 0;
                if (intTipoArredonda == MainMod.TipoArredondamento.Valor_Iliquido)
                {
                    value = sqlDataReader["decvalor"];
                    curVal = sqlDataReader["arrevalor"];
                }
                else if (intTipoArredonda == MainMod.TipoArredondamento.Valor_Desconto)
                {
                    value = sqlDataReader["decdesc"];
                    curVal = sqlDataReader["arredesc"];
                }
                else if (intTipoArredonda == MainMod.TipoArredondamento.Valor_IVA)
                {
                    value = sqlDataReader["deciva"];
                    curVal = sqlDataReader["arreiva"];
                }
                else if (intTipoArredonda == MainMod.TipoArredondamento.ValorProdutos_Iliquido)
                {
                    value = sqlDataReader["decmerlin"];
                    curVal = sqlDataReader["arremerlin"];
                }
                else if (intTipoArredonda == MainMod.TipoArredondamento.ValorProdutos_Desconto)
                {
                    value = sqlDataReader["decdesclin"];
                    curVal = sqlDataReader["arredesclin"];
                }
                else if (intTipoArredonda == MainMod.TipoArredondamento.ValorProdutos_IVA)
                {
                    value = sqlDataReader["decivalin"];
                    curVal = sqlDataReader["arreivalin"];
                }
                else if (intTipoArredonda == MainMod.TipoArredondamento.Total_Iliquido)
                {
                    value = sqlDataReader["decmergeral"];
                    curVal = sqlDataReader["arremergeral"];
                }
                else if (intTipoArredonda == MainMod.TipoArredondamento.Total_Desconto)
                {
                    value = sqlDataReader["decdescgeral"];
                    curVal = sqlDataReader["arredescgeral"];
                }
                else if (intTipoArredonda == MainMod.TipoArredondamento.Total_IVA)
                {
                    value = sqlDataReader["decivageral"];
                    curVal = sqlDataReader["arreivageral"];
                }
                else if (intTipoArredonda == MainMod.TipoArredondamento.Total_Total)
                {
                    value = sqlDataReader["dectotalgeral"];
                    curVal = sqlDataReader["arretotalgeral"];
                }
                // With MarteladaIvaInc, the per-line decimals for net value and VAT may not exceed
                // the document total and document VAT decimals. Example: decmerlin 4 and
                // dectotalgeral 2 make ValorProdutos_Iliquido round to 2 places.
                if (MarteladaIvaInc)
                {
                    if (intTipoArredonda == MainMod.TipoArredondamento.ValorProdutos_Iliquido && drint(value) > drint(sqlDataReader["dectotalgeral"]))
                    {
                        value = sqlDataReader["dectotalgeral"];
                    }
                    if (intTipoArredonda == MainMod.TipoArredondamento.ValorProdutos_IVA && drint(value) > drint(sqlDataReader["decivageral"]))
                    {
                        value = sqlDataReader["decivageral"];
                    }
                }
                // Capping at Config_DecimaisGeral means the entity setting can lower the general
                // decimals but never raise them: an entity value of 3 with a general value of 2
                // rounds to 2.
                int num = drint(value);
                if (num > Config_DecimaisGeral)
                {
                    num = Config_DecimaisGeral;
                }
                // curVal here is the raw rounding-type column value. ArredondaVal reads it through
                // drint, so an empty or NULL type becomes 0 and truncates.
                result = ArredondaVal(curValor_a_Arredondar, num, curVal);
            }
            sqlDataReader.Close();
            sqlDataReader.Dispose();
            objeto.Dispose();
            return result;
        }

        /// <summary>
        /// Applies up to three cascading percentage discounts, each one to what is left after the
        /// earlier ones. The base and the returned total are rounded to numDecGeral and each step
        /// to 4 decimals, all with rule 1. Example: 100 with 10% and 5% gives 10, then 4.5 on the
        /// remaining 90, for a total of 14.5. A zero percentage yields a zero step.
        /// </summary>
        public static double CalculaValoresDescontos(double valIliq, int numDecGeral, double descPer1, double descPer2, double descPer3, out double descVal1, out double descVal2, out double descVal3)
        {
            valIliq = ArredondaVal(valIliq, numDecGeral);
            descVal1 = ArredondaVal(valIliq * descPer1 / 100.0, 4);
            descVal2 = ArredondaVal((valIliq - descVal1) * descPer2 / 100.0, 4);
            descVal3 = ArredondaVal((valIliq - (descVal1 + descVal2)) * descPer3 / 100.0, 4);
            return ArredondaVal(descVal1 + descVal2 + descVal3, numDecGeral);
        }

        /// <summary>
        /// Picks the default seller for a line from the user's VendDef setting. 'P' takes the
        /// product's usual seller, 'C' the customer's seller and 'U' the user's own seller; any
        /// other setting, or any blank result, falls back to the customer's seller. Errors come
        /// back as 'exp_' followed by the exception message, so callers must test for that prefix
        /// before treating the result as a seller code.
        /// </summary>
        public static string GET_Vendedor(SqlConnection conn, string Cliente, string Produto, string Utilizador)
        {
            string result = "";
            SqlCommand sqlCommand = new SqlCommand();
            try
            {
                string text = "";
                sqlCommand.Connection = conn;
                sqlCommand.CommandText = "Select VendDef from UtilConfGeral Where Utilizador=@Utilizador";
                sqlCommand.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    text = sqlDataReader["VendDef"].ToString().ToUpper();
                }
                sqlDataReader.Close();
                // The first command keeps its @Utilizador parameter. The 'P' and 'C' branches add
                // @Codigo next to it, and the 'U' branch reuses @Utilizador with new text.
                if (text == "P")
                {
                    sqlCommand.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Produto;
                    sqlCommand.CommandText = "Select VendedorHabitual from Produtos Where Codigo=@Codigo";
                    SqlDataReader sqlDataReader2 = sqlCommand.ExecuteReader();
                    if (sqlDataReader2.Read())
                    {
                        result = sqlDataReader2["VendedorHabitual"].ToString();
                    }
                    sqlDataReader2.Close();
                }
                else if (text == "C")
                {
                    sqlCommand.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Cliente;
                    sqlCommand.CommandText = "Select Vendedor from Clientes Where Codigo=@Codigo";
                    SqlDataReader sqlDataReader3 = sqlCommand.ExecuteReader();
                    if (sqlDataReader3.Read())
                    {
                        result = sqlDataReader3["Vendedor"].ToString();
                    }
                    sqlDataReader3.Close();
                }
                else if (text == "U")
                {
                    sqlCommand.CommandText = "Select VendedorUtil from UtilConfGeral Where Utilizador=@Utilizador";
                    SqlDataReader sqlDataReader4 = sqlCommand.ExecuteReader();
                    if (sqlDataReader4.Read())
                    {
                        result = sqlDataReader4["VendedorUtil"].ToString();
                    }
                    sqlDataReader4.Close();
                }
                // The fallback clears the parameters first, because @Codigo may already exist from
                // the 'P' branch, and sizes it for a customer code instead.
                if (result.Trim() == "")
                {
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Cliente;
                    sqlCommand.CommandText = "Select Vendedor from Clientes Where Codigo=@Codigo";
                    SqlDataReader sqlDataReader5 = sqlCommand.ExecuteReader();
                    if (sqlDataReader5.Read())
                    {
                        result = sqlDataReader5["Vendedor"].ToString();
                    }
                    sqlDataReader5.Close();
                }
            }
            catch (Exception ex)
            {
                sqlCommand.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Maps a VAT table code to the customer's equivalent through ClientesTabIVA joined to
        /// TabIva, returning the equivalent code with its rate and 'included' flag. Without a
        /// mapping, the input code is returned with TaxaIva and IvaIncluido left at 0, so callers
        /// must not read that 0 as the table's rate. A database error returns 'exp_' plus the
        /// message, with both outputs still 0.
        /// </summary>
        public static string ClientesTabIva(SqlConnection conn, string Cliente, string TabIva, out double TaxaIva, out int IvaIncluido)
        {
            string text = TabIva;
            TaxaIva = 0.0;
            IvaIncluido = 0;
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = conn;
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("Select ClientesTabIva.TabIvaEquivalente, TabIva.Taxa, TabIva.Incluido ");
            stringBuilder.Append("from ClientesTabIVA With (NoLock) ");
            stringBuilder.Append("Inner Join TabIva on TabIva.Codigo = ClientesTabIva.TabIvaEquivalente ");
            stringBuilder.Append("where ClientesTabIva.Cliente=@Cliente and ClientesTabIva.TabIva=@TabIva");
            sqlCommand.CommandText = stringBuilder.ToString();
            sqlCommand.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
            sqlCommand.Parameters.Add("@TabIva", SqlDbType.VarChar, 2).Value = TabIva;
            try
            {
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    text = sqlDataReader["TabIvaEquivalente"].ToString();
                    TaxaIva = drdouble(sqlDataReader["Taxa"]);
                    IvaIncluido = drint(sqlDataReader["Incluido"]);
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
            catch (Exception ex)
            {
                text = string.Format("exp_{0}", ex.Message);
            }
            sqlCommand.Dispose();
            return text;
        }

        /// <summary>
        /// Returns the highest Localizacao value on the product's movements, ordered as strings in
        /// descending order, or empty when there are none. On an error it closes and disposes the
        /// connection that was passed in, so the caller cannot go on using it, and returns 'exp_'
        /// plus the message.
        /// </summary>
        public static string VerLocalizacao(SqlConnection conn, string Produto)
        {
            string text = "";
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = conn;
                sqlCommand.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                sqlCommand.CommandText = "select top 1 Localizacao from movproduto With (NoLock) where codigo=@Produto  order by Localizacao DESC";
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    text = sqlDataReader["Localizacao"].ToString();
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                return text;
            }
            catch (Exception ex)
            {
                conn.Close();
                conn.Dispose();
                text = string.Format("exp_{0}", ex.Message);
                return text;
            }
        }

        /// <summary>
        /// Finds a line's unit price. For customers ('C', case-sensitive here), today's special
        /// price in ProdutosDia wins outright, with RetPrecario left at 0 and no surcharge.
        /// Otherwise the user's Precario setting decides: 'D' returns 0, 'P' uses the user's own
        /// price-list number and 'C' uses the customer's PrecoStock list, and the customer's
        /// TaxaAgravamento is then applied. For suppliers ('F') the product's last purchase price
        /// is returned. RetPrecario reports the price-list number used; any other CliFor returns 0.
        /// </summary>
        public static double GetPrecosProdutos(SqlConnection conn, string Utilizador, string CliFor, string Entidade, string Produto, out int RetPrecario)
        {
            double result = 0.0;
            RetPrecario = 0;
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = conn;
                StringBuilder stringBuilder = new StringBuilder();
                if (CliFor == "C")
                {
                    bool flag = false;
                    sqlCommand.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                    // The local machine clock, not the server's, decides which day's special price
                    // applies, as yyyy-MM-dd text.
                    sqlCommand.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = DateTime.Now.ToString("yyyy-MM-dd");
                    sqlCommand.CommandText = "Select Preco from ProdutosDia Where Produto=@Produto and Data=@Data";
                    SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                    if (sqlDataReader.Read())
                    {
                        result = drdouble(sqlDataReader["Preco"]);
                        flag = true;
                    }
                    sqlDataReader.Close();
                    if (!flag)
                    {
                        sqlCommand.Parameters.Clear();
                        stringBuilder.Append("Select Precario, PVP from UtilConfGeral Where Utilizador=@Utilizador");
                        sqlCommand.CommandText = stringBuilder.ToString();
                        sqlCommand.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                        string text = "";
                        SqlDataReader sqlDataReader2 = sqlCommand.ExecuteReader();
                        if (sqlDataReader2.Read())
                        {
                            text = sqlDataReader2["Precario"].ToString();
                            RetPrecario = drint(sqlDataReader2["PVP"]);
                        }
                        sqlDataReader2.Close();
                        sqlDataReader2.Dispose();
                        // 'D' returns 0 and resets RetPrecario, with no further lookup and no
                        // surcharge.
                        if (text == "D")
                        {
                            sqlCommand.Dispose();
                            RetPrecario = 0;
                            result = 0.0;
                            return result;
                        }
                        // 'P' keeps the PVP list number read with the user settings; a number of 0
                        // makes GetPrecoPro return 0 without querying.
                        if (text == "P")
                        {
                            result = GetPrecoPro(conn, Produto, RetPrecario);
                        }
                        else if (text == "C")
                        {
                            // Without a customer code, price list 1 is used. With one, the
                            // customer's PrecoStock replaces the list number only when the
                            // customer row exists; otherwise the user's PVP number read above is
                            // kept.
                            if (Entidade.Trim() == "")
                            {
                                RetPrecario = 1;
                                result = GetPrecoPro(conn, Produto, RetPrecario);
                            }
                            else
                            {
                                sqlCommand.Parameters.Clear();
                                sqlCommand.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Entidade;
                                stringBuilder = new StringBuilder();
                                stringBuilder.Append("Select PrecoStock from Clientes Where Codigo=@Cliente");
                                sqlCommand.CommandText = stringBuilder.ToString();
                                SqlDataReader sqlDataReader3 = sqlCommand.ExecuteReader();
                                if (sqlDataReader3.Read())
                                {
                                    RetPrecario = drint(sqlDataReader3["PrecoStock"]);
                                }
                                sqlDataReader3.Close();
                                sqlDataReader3.Dispose();
                                result = GetPrecoPro(conn, Produto, RetPrecario);
                            }
                        }
                        // The surcharge runs for every Precario value except 'D', including
                        // unknown ones where the price is still 0. For an empty customer code it
                        // finds no row and leaves the price unchanged.
                        result = TaxaAgravamento(conn, Entidade, result);
                    }
                }
                else if (CliFor == "F")
                {
                    stringBuilder = new StringBuilder();
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                    stringBuilder.Append("Select UltPrecoCompra from Produtos Where Codigo=@Produto");
                    sqlCommand.CommandText = stringBuilder.ToString();
                    SqlDataReader sqlDataReader4 = sqlCommand.ExecuteReader();
                    if (sqlDataReader4.Read())
                    {
                        result = drdouble(sqlDataReader4["UltPrecoCompra"]);
                    }
                    sqlDataReader4.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Reads PrecoVenda{n} for list number n; 0 returns 0 without a query. The number becomes
        /// part of the column name, so only values that match an existing PrecoVenda column work,
        /// and any other makes the query throw to the caller.
        /// </summary>
        private static double GetPrecoPro(SqlConnection conn, string Produto, int RetPrecario)
        {
            double result = 0.0;
            if (RetPrecario == 0)
            {
                return result;
            }
            StringBuilder stringBuilder = new StringBuilder();
            SqlCommand objeto = new SqlCommand();
            objeto.Connection = conn;
            objeto.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
            stringBuilder.AppendFormat("Select PrecoVenda{0} as Preco from Produtos Where Codigo=@Produto", RetPrecario.ToString());
            objeto.CommandText = stringBuilder.ToString();
            SqlDataReader sqlDataReader = objeto.ExecuteReader();
            if (sqlDataReader.Read())
            {
                result = drdouble(sqlDataReader["Preco"]);
            }
            sqlDataReader.Close();
            sqlDataReader.Dispose();
            return result;
        }

        /// <summary>
        /// Applies the customer's percentage surcharge: 10.00 with a TaxaAgravamento of 5 becomes
        /// 10.50. A zero or NULL rate, or no customer row, returns the price unchanged; a negative
        /// rate lowers it.
        /// </summary>
        public static double TaxaAgravamento(SqlConnection conn, string Cliente, double Preco)
        {
            double result = Preco;
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = conn;
                sqlCommand.Parameters.Add("@Cliente", SqlDbType.VarChar, 15).Value = Cliente;
                double num = 0.0;
                sqlCommand.CommandText = "Select IsNull(TaxaAgravamento,0) as Taxa from Clientes With (NoLock) Where Codigo=@Cliente";
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    num = drdouble(sqlDataReader["Taxa"]);
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                sqlCommand.Dispose();
                if (num != 0.0)
                {
                    result = Preco * (1.0 + num / 100.0);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Returns the SQL Server clock as yyyy-MM-dd text, with ' HH:mm:ss' added when ComHora is
        /// set. Date columns in this module are compared as text in that layout (VerDatas,
        /// ControloNumeroData, ProximoNumTabTipoMov), so this is the form to feed them.
        /// </summary>
        public static string GetServerData(SqlConnection conn, bool ComHora)
        {
            string result = "";
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = conn;
                sqlCommand.CommandText = "Select GetDate() as Now";
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    DateTime dateTime = DateTime.Parse(sqlDataReader["Now"].ToString());
                    if (ComHora)
                    {
                        result = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        result = dateTime.ToString("yyyy-MM-dd");
                    }
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                sqlCommand.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Fills three discount percentages for a line and always returns true; database errors
        /// propagate. For customers, the user's Descontos setting chooses the source: 'P' the
        /// product's DescontoVenda columns, 'C' the customer's Desconto columns and 'T'
        /// DescontoTabelado, while anything else leaves zeros. For suppliers, the user's DescFPro
        /// chooses the product's purchase discounts (1) or the supplier's own three discounts (any
        /// other value).
        /// </summary>
        public static bool Get_DescontosProdutos(SqlConnection conn, string CliFor, string Entidade, string Produto, string Utilizador, int numDecGeral, out double retDesc1, out double retDesc2, out double retDesc3)
        {
            bool result = true;
            retDesc1 = 0.0;
            retDesc2 = 0.0;
            retDesc3 = 0.0;
            // CliFor is upper-cased here, so 'c' and 'f' work, unlike in GetPrecosProdutos.
            CliFor = CliFor.ToUpper();
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                if (CliFor == "C")
                {
                    string strDescontos = "";
                    string strDesconto1 = "";
                    string strDesconto2 = "";
                    string strDesconto3 = "";
                    sqlCommand.Connection = conn;
                    sqlCommand.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    sqlCommand.CommandText = "Select Descontos, Desconto1, Desconto2, Desconto3 from UtilConfGeral Where Utilizador=@Utilizador";
                    SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                    if (sqlDataReader.Read())
                    {
                        strDescontos = sqlDataReader["Descontos"].ToString();
                        // Desconto1 to Desconto3 in the user settings hold column numbers, not
                        // percentages: each names which of the source's three columns fills that
                        // output slot. Example: Desconto1 '2' with the others blank puts
                        // DescontoVenda2 into retDesc1 and leaves retDesc2 and retDesc3 at 0. A
                        // number with no matching column makes the reader indexer throw.
                        strDesconto1 = sqlDataReader["Desconto1"].ToString().Trim();
                        strDesconto2 = sqlDataReader["Desconto2"].ToString().Trim();
                        strDesconto3 = sqlDataReader["Desconto3"].ToString().Trim();
                    }
                    sqlDataReader.Close();
                    sqlDataReader.Dispose();
                    if (strDescontos == "P")
                    {
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                        sqlCommand.CommandText = "Select DescontoVenda1, DescontoVenda2, DescontoVenda3 from Produtos With (NoLock) Where Codigo=@Produto";
                        SqlDataReader sqlDataReader2 = sqlCommand.ExecuteReader();
                        if (sqlDataReader2.Read())
                        {
                            if (strDesconto1.Length != 0)
                            {
                                retDesc1 = drdouble(sqlDataReader2[string.Format("DescontoVenda{0}", strDesconto1)]);
                            }
                            if (strDesconto2.Length != 0)
                            {
                                retDesc2 = drdouble(sqlDataReader2[string.Format("DescontoVenda{0}", strDesconto2)]);
                            }
                            if (strDesconto3.Length != 0)
                            {
                                retDesc3 = drdouble(sqlDataReader2[string.Format("DescontoVenda{0}", strDesconto3)]);
                            }
                        }
                        sqlDataReader2.Close();
                        sqlDataReader2.Dispose();
                    }
                    else if (strDescontos == "C")
                    {
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Entidade;
                        sqlCommand.CommandText = "select desconto1,desconto2,desconto3 from Clientes with (NoLock) where codigo=@Cliente";
                        SqlDataReader sqlDataReader3 = sqlCommand.ExecuteReader();
                        if (sqlDataReader3.Read())
                        {
                            if (strDesconto1.Length != 0)
                            {
                                retDesc1 = drdouble(sqlDataReader3[string.Format("Desconto{0}", strDesconto1)]);
                            }
                            if (strDesconto2.Length != 0)
                            {
                                retDesc2 = drdouble(sqlDataReader3[string.Format("Desconto{0}", strDesconto2)]);
                            }
                            if (strDesconto3.Length != 0)
                            {
                                retDesc3 = drdouble(sqlDataReader3[string.Format("Desconto{0}", strDesconto3)]);
                            }
                        }
                        sqlDataReader3.Close();
                        sqlDataReader3.Dispose();
                    }
                    else if (strDescontos == "T")
                    {
                        // The tabled rule sets all three outputs itself, choosing between the
                        // customer's table and the product's table.
                        DescontoTabelado(conn, Entidade, Produto, numDecGeral, out retDesc1, out retDesc2, out retDesc3);
                    }
                }
                else if (CliFor == "F")
                {
                    int intDescFPro = 0;
                    sqlCommand.Connection = conn;
                    sqlCommand.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    sqlCommand.CommandText = "Select DescFPro from UtilConfGeral Where Utilizador=@Utilizador";
                    SqlDataReader sqlDataReader4 = sqlCommand.ExecuteReader();
                    if (sqlDataReader4.Read())
                    {
                        intDescFPro = drint(sqlDataReader4["DescFPro"]);
                    }
                    sqlDataReader4.Close();
                    sqlDataReader4.Dispose();
                    // Supplier discounts are taken column for column, with no user mapping as on
                    // the customer side.
                    if (intDescFPro == 1)
                    {
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                        sqlCommand.CommandText = "Select DescontoCompra1, DescontoCompra2, DescontoCompra3 from Produtos With (NoLock) Where Codigo=@Produto";
                        SqlDataReader sqlDataReader5 = sqlCommand.ExecuteReader();
                        if (sqlDataReader5.Read())
                        {
                            retDesc1 = drdouble(sqlDataReader5["DescontoCompra1"]);
                            retDesc2 = drdouble(sqlDataReader5["DescontoCompra2"]);
                            retDesc3 = drdouble(sqlDataReader5["DescontoCompra3"]);
                        }
                        sqlDataReader5.Close();
                        sqlDataReader5.Dispose();
                    }
                    else
                    {
                        sqlCommand.Parameters.Clear();
                        sqlCommand.Parameters.Add("@Fornece", SqlDbType.VarChar, 10).Value = Entidade;
                        sqlCommand.CommandText = "Select Desconto1, Desconto2, Desconto3 from Fornece With (NoLock) Where Codigo=@Fornece";
                        SqlDataReader sqlDataReader6 = sqlCommand.ExecuteReader();
                        if (sqlDataReader6.Read())
                        {
                            retDesc1 = drdouble(sqlDataReader6["Desconto1"]);
                            retDesc2 = drdouble(sqlDataReader6["Desconto2"]);
                            retDesc3 = drdouble(sqlDataReader6["Desconto3"]);
                        }
                        sqlDataReader6.Close();
                        sqlDataReader6.Dispose();
                    }
                }
                sqlCommand.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Reads the tabled-discount code of both the customer and the product and loads up to
        /// three percentages for each from TabDescontosTabelados. The two sets are compared by
        /// applying each to a base of 10000 through CalculaValoresDescontos, and the set with the
        /// smaller total discount wins. On a tie, including when neither has a table, the product
        /// set is returned. Always returns true; errors propagate.
        /// </summary>
        public static bool DescontoTabelado(SqlConnection conn, string Cliente, string Produto, int numDecGeral, out double retDesc1, out double retDesc2, out double retDesc3)
        {
            bool result = true;
            retDesc1 = 0.0;
            retDesc2 = 0.0;
            retDesc3 = 0.0;
            try
            {
                string strTabelaCli = "";
                string strTabelaPro = "";
                double curDescCli1 = 0.0;
                double curDescCli2 = 0.0;
                double curDescCli3 = 0.0;
                double curDescPro1 = 0.0;
                double curDescPro2 = 0.0;
                double curDescPro3 = 0.0;
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                sqlCommand.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append("Select  ");
                // Both codes come back in one row because each subselect is wrapped in
                // IsNull(...,''), so a missing customer or product gives an empty code instead of
                // no row.
                stringBuilder.Append("IsNull((Select Clientes.DescontoTabelado from Clientes Where Clientes.Codigo=@Cliente),'') as DescontoCli, ");
                stringBuilder.Append("IsNull((Select Produtos.DescontoTabelado from Produtos Where Produtos.Codigo=@Produto),'') as DescontoPro");
                sqlCommand.CommandText = stringBuilder.ToString();
                sqlCommand.Connection = conn;
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    strTabelaCli = sqlDataReader["DescontoCli"].ToString();
                    strTabelaPro = sqlDataReader["DescontoPro"].ToString();
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                sqlCommand.Dispose();
                // A blank code skips the table lookup and leaves that side's three percentages at
                // 0.
                if (strTabelaCli.Trim() != "")
                {
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.Add("@Codigo", SqlDbType.VarChar, 4).Value = strTabelaCli;
                    sqlCommand.CommandText = "Select Desconto1,Desconto2,Desconto3 from TabDescontosTabelados With (NoLock) where Codigo=@Codigo";
                    SqlDataReader sqlDataReader2 = sqlCommand.ExecuteReader();
                    if (sqlDataReader2.Read())
                    {
                        curDescCli1 = drdouble(sqlDataReader2["Desconto1"]);
                        curDescCli2 = drdouble(sqlDataReader2["Desconto2"]);
                        curDescCli3 = drdouble(sqlDataReader2["Desconto3"]);
                    }
                    sqlDataReader2.Close();
                    sqlDataReader2.Dispose();
                }
                if (strTabelaPro.Trim() != "")
                {
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.Add("@Codigo", SqlDbType.VarChar, 4).Value = strTabelaPro;
                    sqlCommand.CommandText = "Select Desconto1,Desconto2,Desconto3 from TabDescontosTabelados With (NoLock) where Codigo=@Codigo";
                    SqlDataReader sqlDataReader3 = sqlCommand.ExecuteReader();
                    if (sqlDataReader3.Read())
                    {
                        curDescPro1 = drdouble(sqlDataReader3["Desconto1"]);
                        curDescPro2 = drdouble(sqlDataReader3["Desconto2"]);
                        curDescPro3 = drdouble(sqlDataReader3["Desconto3"]);
                    }
                    sqlDataReader3.Close();
                    sqlDataReader3.Dispose();
                }
                double descVal = 0.0;
                double descVal2 = 0.0;
                double descVal3 = 0.0;
                // Example: a customer 10% gives 1000 and a product 5% + 5% gives 500 + 475 = 975.
                // 1000 is not smaller than 975, so the product's set is returned. The step values
                // written to descVal are discarded.
                double curTotalCli = CalculaValoresDescontos(10000.0, numDecGeral, curDescCli1, curDescCli2, curDescCli3, out descVal, out descVal2, out descVal3);
                double curTotalPro = CalculaValoresDescontos(10000.0, numDecGeral, curDescPro1, curDescPro2, curDescPro3, out descVal, out descVal2, out descVal3);
                if (curTotalCli < curTotalPro)
                {
                    retDesc1 = curDescCli1;
                    retDesc2 = curDescCli2;
                    retDesc3 = curDescCli3;
                }
                else
                {
                    retDesc1 = curDescPro1;
                    retDesc2 = curDescPro2;
                    retDesc3 = curDescPro3;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Looks up a special price or discount rule in TabDescontos for a customer and product at
        /// a given date and time and returns it through the out parameters. It opens its own
        /// connections from the login parts, scores every candidate row, picks one NumRegisto and
        /// then reads that rule's price, discount and source settings. retEncontrou starts as 'N',
        /// becomes 'S' when a value is taken, and gets the chosen rule's period appended. The
        /// method always returns true and rethrows database errors after closing its connections.
        /// </summary>
        public static bool VerTabDescontos(string sqlServer, string dbName, string Login, string pwd, string Cliente, string Produto, string Data, out string retEncontrou, out double retPreco, out double retDesc1, out double retDesc2, out double retDesc3, out string retPrecoValor, out string retPrecario, string TipoMov, string Hora, out int retDescontoValor)
        {
            bool result = true;
            retPrecoValor = "";
            retEncontrou = "N";
            retPreco = 0.0;
            retDesc1 = 0.0;
            retDesc2 = 0.0;
            retDesc3 = 0.0;
            retPrecario = "";
            retDescontoValor = 0;
            string strPeriodo = "";
            SqlConnection sqlConnection = new SqlConnection(ConnStrManual(sqlServer, dbName, Login, pwd));
            SqlConnection sqlConnection2 = null;
            SqlConnection sqlConnection3 = null;
            try
            {
                sqlConnection.Open();
                int intContagem = 0;
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlConnection;
                sqlCommand.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                sqlCommand.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append("Select IsNull(Count(NumRegisto),0) as Contagem from TabDescontos Where Cliente=@Cliente and Produto=@Produto ");
                // A non-blank TipoMov matches rules with an empty Tipo or any Tipo containing it,
                // through LIKE '%TipoMov%'. The parameter is sized 5 and the two wildcards take
                // two of those characters, so up to three characters of TipoMov fit.
                if (TipoMov.Trim().Length > 0)
                {
                    sqlCommand.Parameters.Add("@TipoMov", SqlDbType.VarChar, 5).Value = string.Format("%{0}%", TipoMov);
                    stringBuilder.Append(" and (Tipo='' or Tipo Like @TipoMov)");
                }
                sqlCommand.CommandText = stringBuilder.ToString();
                intContagem = drint(sqlCommand.ExecuteScalar());
                // With no candidate rows the call ends early, which also skips the period suffix,
                // so retEncontrou is exactly 'N'.
                if (intContagem <= 0)
                {
                    sqlCommand.Dispose();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    return result;
                }
                // One more slot than rows is created. Slots not written by a row keep zero and
                // dois at int.MaxValue and can never be chosen.
                List<TabDescontosArray> list = new List<TabDescontosArray>();
                for (int i = 0; i <= intContagem; i++)
                {
                    list.Add(new TabDescontosArray(int.MaxValue, 0, int.MaxValue));
                }
                sqlCommand.Parameters.Clear();
                sqlCommand.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                sqlCommand.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                stringBuilder = new StringBuilder();
                stringBuilder.Append("select NumRegisto, DataInicial, DataFinal, ControloQuant, HoraIni, HoraFim ");
                stringBuilder.Append("from tabdescontos with (nolock) where cliente=@Cliente ");
                stringBuilder.Append("and produto=@Produto ");
                if (TipoMov.Trim().Length != 0)
                {
                    sqlCommand.Parameters.Add("@TipoMov", SqlDbType.VarChar, 5).Value = string.Format("%{0}%", TipoMov);
                    stringBuilder.Append(" and (Tipo='' or Tipo Like @TipoMov) ");
                }
                stringBuilder.Append("Order By datainicial Desc");
                sqlCommand.CommandText = stringBuilder.ToString();
                int intLinha = 0;
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                while (sqlDataReader.Read())
                {
                    bool flagPeriodo = false;
                    // Date and hour windows are tested by string comparison, so Data and Hora must
                    // use the same zero-padded layout as the stored DataInicial, DataFinal,
                    // HoraIni and HoraFim.
                    if (Data.CompareTo(sqlDataReader["DataInicial"].ToString()) >= 0 && Data.CompareTo(sqlDataReader["DataFinal"].ToString()) <= 0)
                    {
                        if (Hora.CompareTo(sqlDataReader["HoraIni"].ToString()) >= 0 && Hora.CompareTo(sqlDataReader["HoraFim"].ToString()) <= 0)
                        {
                            // A row whose window contains Data and Hora is scored by the window's
                            // length. drint returns 0 for non-whole text, so TotalDays only counts
                            // when the span is a whole number of days. Example: a window of two
                            // and a half days with HoraIni 08:00 and HoraFim 20:00 scores zero 1
                            // (0 + 1) and dois 60.
                            DateTime dtInicio = Convert.ToDateTime(string.Format("{0} {1}", sqlDataReader["DataInicial"].ToString(), sqlDataReader["HoraIni"].ToString()));
                            DateTime dtFim = Convert.ToDateTime(string.Format("{0} {1}", sqlDataReader["DataFinal"].ToString(), sqlDataReader["HoraFim"].ToString()));
                            TimeSpan tsPeriodo = dtFim - dtInicio;
                            list[intLinha].zero = drint(tsPeriodo.TotalDays) + 1;
                            list[intLinha].dois = drint(tsPeriodo.TotalHours);
                            list[intLinha].um = drint(sqlDataReader["NumRegisto"]);
                        }
                        // A row with hours 00:00 to 00:00 covers whole days and is measured from
                        // 00:00 on the first day to 23:59 on the last. That span is never a whole
                        // number of days or hours, so drint makes both scores 0. Such a row is
                        // recorded even when the hour test above failed, and flagPeriodo stops the
                        // undated case below from running for it.
                        if (sqlDataReader["HoraIni"].ToString() == "00:00" && sqlDataReader["HoraFim"].ToString() == "00:00")
                        {
                            DateTime dtInicio = Convert.ToDateTime(string.Format("{0} {1}", sqlDataReader["DataInicial"].ToString(), "00:00"));
                            DateTime dtFim = Convert.ToDateTime(string.Format("{0} {1}", sqlDataReader["DataFinal"].ToString(), "23:59"));
                            TimeSpan tsPeriodo = dtFim - dtInicio;
                            list[intLinha].zero = drint(tsPeriodo.TotalDays);
                            list[intLinha].dois = drint(tsPeriodo.TotalHours);
                            list[intLinha].um = drint(sqlDataReader["NumRegisto"]);
                            flagPeriodo = true;
                        }
                    }
                    // A rule with no dates and whole-day hours applies at any date.
                    // Convert.ToDateTime of ' 00:00' and of ' 23:59' both take today's date, so
                    // the span is again under a day and both scores are 0.
                    if (!flagPeriodo && sqlDataReader["DataInicial"].ToString() == "" && sqlDataReader["DataFinal"].ToString() == "" && sqlDataReader["HoraIni"].ToString() == "00:00" && sqlDataReader["HoraFim"].ToString() == "00:00")
                    {
                        DateTime dtInicio = Convert.ToDateTime(string.Format("{0} {1}", sqlDataReader["DataInicial"].ToString(), "00:00"));
                        DateTime dtFim = Convert.ToDateTime(string.Format("{0} {1}", sqlDataReader["DataFinal"].ToString(), "23:59"));
                        TimeSpan tsPeriodo = dtFim - dtInicio;
                        list[intLinha].zero = drint(tsPeriodo.TotalDays);
                        list[intLinha].dois = drint(tsPeriodo.TotalHours);
                        list[intLinha].um = drint(sqlDataReader["NumRegisto"]);
                    }
                    // A quantity-controlled rule is pushed out of the running: dois set to
                    // int.MaxValue fails the strict 'less than' test below in every case.
                    if (drdouble(sqlDataReader["controloquant"]) > 0.0)
                    {
                        list[intLinha].zero = 0;
                        list[intLinha].um = 0;
                        list[intLinha].dois = int.MaxValue;
                    }
                    intLinha++;
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                int intMenorDias = int.MaxValue;
                int intMenorHoras = int.MaxValue;
                int intNumRegisto = 0;
                // The winner must be strictly smaller in both days and hours than the best so far.
                // Among equal scores the first row read is kept, which, given the ORDER BY, is the
                // one with the latest DataInicial. Whole-day and undated rules score 0 and 0 and
                // so beat any timed window, whose day score is at least 1.
                for (int j = 0; j < list.Count; j++)
                {
                    if (list[j].zero < intMenorDias && list[j].dois < intMenorHoras)
                    {
                        intMenorDias = list[j].zero;
                        intMenorHoras = list[j].dois;
                        intNumRegisto = list[j].um;
                    }
                    if (list[j].zero == -1 && intNumRegisto == 0)
                    {
                        intNumRegisto = list[j].um;
                    }
                }
                sqlCommand.Parameters.Clear();
                sqlCommand.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = intNumRegisto;
                stringBuilder = new StringBuilder();
                stringBuilder.Append("select PrecoDesc, PrecoDigit, PrecoPro, Desc1Digit, Desc2Digit, Desc3Digit, ");
                stringBuilder.Append("DescCli, DescPro, DataInicial, DataFinal, Modelo, DescontoValor ");
                stringBuilder.Append("from tabdescontos with (nolock) where numregisto=@NumRegisto");
                sqlCommand.CommandText = stringBuilder.ToString();
                sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    strPeriodo = "";
                    // The period text is the start year, a slash and the full end date as
                    // dd-MM-yyyy, because Substring(6) keeps only the year of the formatted start
                    // date. A rule without dates gives just '/'. The text is appended to
                    // retEncontrou at the end, so a found undated rule returns 'S/'.
                    if (sqlDataReader["DataInicial"].ToString() != "")
                    {
                        strPeriodo = Convert.ToDateTime(sqlDataReader["DataInicial"].ToString()).ToString("dd-MM-yyyy");
                        strPeriodo = string.Format("{0}/{1}", strPeriodo.Substring(6), Convert.ToDateTime(sqlDataReader["DataFinal"].ToString()).ToString("dd-MM-yyyy"));
                    }
                    else
                    {
                        strPeriodo = "/";
                    }
                    // The customer and product rows are read on two extra connections while the
                    // rule's reader is still open, since a connection without multiple active
                    // result sets allows only one open reader at a time. Read's result is not
                    // checked, so a rule that takes the customer's or the product's values needs
                    // that row to exist, or reading its columns throws.
                    sqlConnection2 = new SqlConnection(ConnStrManual(sqlServer, dbName, Login, pwd));
                    sqlConnection2.Open();
                    SqlCommand sqlCommand2 = new SqlCommand();
                    sqlCommand2.Connection = sqlConnection2;
                    sqlCommand2.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                    sqlCommand2.CommandText = "select codigo,desconto1,desconto2,desconto3 from clientes  with (nolock) where codigo=@Cliente";
                    SqlDataReader sqlDataReader2 = sqlCommand2.ExecuteReader();
                    sqlDataReader2.Read();
                    sqlConnection3 = new SqlConnection(ConnStrManual(sqlServer, dbName, Login, pwd));
                    sqlConnection3.Open();
                    SqlCommand sqlCommand3 = new SqlCommand();
                    sqlCommand3.Connection = sqlConnection3;
                    sqlCommand3.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                    sqlCommand3.CommandText = "Select DescontoVenda1, DescontoVenda2, DescontoVenda3, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4 from Produtos with(NoLock) Where Codigo=@Produto ";
                    SqlDataReader sqlDataReader3 = sqlCommand3.ExecuteReader();
                    sqlDataReader3.Read();
                    // 'P' rules give a price only. A typed PrecoDigit wins when it is non-zero;
                    // otherwise PrecoPro names which of the product's PrecoVenda1 to 4 to use and
                    // is also returned in retPrecario. Any other PrecoPro value leaves the price
                    // at 0 and retEncontrou unchanged.
                    if (sqlDataReader["PrecoDesc"].ToString() == "P")
                    {
                        retPrecoValor = "P";
                        if (drdouble(sqlDataReader["PrecoDigit"]) != 0.0)
                        {
                            retPreco = drdouble(sqlDataReader["PrecoDigit"]);
                            retEncontrou = "S";
                        }
                        else if (sqlDataReader["precopro"].ToString() != "")
                        {
                            retPrecario = sqlDataReader["precopro"].ToString();
                            if (retPrecario == "1")
                            {
                                retPreco = drdouble(sqlDataReader3["PrecoVenda1"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "2")
                            {
                                retPreco = drdouble(sqlDataReader3["PrecoVenda2"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "3")
                            {
                                retPreco = drdouble(sqlDataReader3["PrecoVenda3"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "4")
                            {
                                retPreco = drdouble(sqlDataReader3["PrecoVenda4"]);
                                retEncontrou = "S";
                            }
                        }
                    }
                    // 'D' rules give discounts only. When neither DescCli nor DescPro is set, the
                    // typed Desc1Digit to Desc3Digit and the DescontoValor flag are used, and the
                    // rule counts as found even if all are 0. Otherwise the customer's three
                    // discounts are used when DescCli is set, or else the product's sale
                    // discounts.
                    if (sqlDataReader["PrecoDesc"].ToString() == "D")
                    {
                        retPrecoValor = "D";
                        retDesc1 = 0.0;
                        retDesc2 = 0.0;
                        retDesc3 = 0.0;
                        retDescontoValor = 0;
                        if (sqlDataReader["descCli"].ToString() == "" && sqlDataReader["DescPro"].ToString() == "")
                        {
                            retEncontrou = "S";
                            retDesc1 = drdouble(sqlDataReader["Desc1Digit"]);
                            retDesc2 = drdouble(sqlDataReader["Desc2Digit"]);
                            retDesc3 = drdouble(sqlDataReader["Desc3Digit"]);
                            retDescontoValor = drint(sqlDataReader["DescontoValor"]);
                        }
                        if (sqlDataReader["descCli"].ToString() != "")
                        {
                            retDesc1 = drdouble(sqlDataReader2["Desconto1"]);
                            retDesc2 = drdouble(sqlDataReader2["Desconto2"]);
                            retDesc3 = drdouble(sqlDataReader2["Desconto3"]);
                            retEncontrou = "S";
                        }
                        else if (sqlDataReader["descPro"].ToString() != "")
                        {
                            retDesc1 = drdouble(sqlDataReader3["DescontoVenda1"]);
                            retDesc2 = drdouble(sqlDataReader3["DescontoVenda2"]);
                            retDesc3 = drdouble(sqlDataReader3["DescontoVenda3"]);
                            retEncontrou = "S";
                        }
                    }
                    // 'T' rules give both. The price is found as for 'P'; then the typed non-zero
                    // discounts and DescontoValor are taken, and finally the customer's or
                    // product's discounts replace the typed ones when DescCli or DescPro is set.
                    // Only non-zero typed discounts mark the rule as found.
                    if (sqlDataReader["PrecoDesc"].ToString() == "T")
                    {
                        retPrecoValor = "T";
                        if (drdouble(sqlDataReader["precodigit"]) != 0.0)
                        {
                            retPreco = drdouble(sqlDataReader["precodigit"]);
                            retEncontrou = "S";
                        }
                        else if (sqlDataReader["precopro"].ToString() != "")
                        {
                            retPrecario = sqlDataReader["precopro"].ToString();
                            if (retPrecario == "1")
                            {
                                retPreco = drdouble(sqlDataReader3["PrecoVenda1"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "2")
                            {
                                retPreco = drdouble(sqlDataReader3["PrecoVenda2"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "3")
                            {
                                retPreco = drdouble(sqlDataReader3["PrecoVenda3"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "4")
                            {
                                retPreco = drdouble(sqlDataReader3["PrecoVenda4"]);
                                retEncontrou = "S";
                            }
                        }
                        retDesc1 = 0.0;
                        retDesc2 = 0.0;
                        retDesc3 = 0.0;
                        if (drdouble(sqlDataReader["desc1digit"]) != 0.0)
                        {
                            retDesc1 = drdouble(sqlDataReader["desc1digit"]);
                            retEncontrou = "S";
                        }
                        if (drdouble(sqlDataReader["desc2digit"]) != 0.0)
                        {
                            retDesc2 = drdouble(sqlDataReader["desc2digit"]);
                            retEncontrou = "S";
                        }
                        if (drdouble(sqlDataReader["desc3digit"]) != 0.0)
                        {
                            retDesc3 = drdouble(sqlDataReader["desc3digit"]);
                            retEncontrou = "S";
                        }
                        retDescontoValor = drint(sqlDataReader["DescontoValor"]);
                        if (sqlDataReader["descCli"].ToString() != "")
                        {
                            retDesc1 = drdouble(sqlDataReader2["Desconto1"]);
                            retDesc2 = drdouble(sqlDataReader2["Desconto2"]);
                            retDesc3 = drdouble(sqlDataReader2["Desconto3"]);
                            retEncontrou = "S";
                        }
                        else if (sqlDataReader["descPro"].ToString() != "")
                        {
                            retDesc1 = drdouble(sqlDataReader3["DescontoVenda1"]);
                            retDesc2 = drdouble(sqlDataReader3["DescontoVenda2"]);
                            retDesc3 = drdouble(sqlDataReader3["DescontoVenda3"]);
                            retEncontrou = "S";
                        }
                    }
                    sqlDataReader3.Close();
                    sqlDataReader3.Dispose();
                    sqlCommand3.Dispose();
                    sqlConnection3.Close();
                    sqlConnection3.Dispose();
                    sqlDataReader2.Close();
                    sqlDataReader3.Dispose();
                    sqlCommand2.Dispose();
                    sqlConnection2.Close();
                    sqlConnection2.Dispose();
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                sqlConnection.Close();
                sqlConnection.Dispose();
            }
            catch (Exception ex)
            {
                // On failure, the main connection is closed and any extra connection is disposed
                // before the exception is rethrown.
                sqlConnection.Close();
                sqlConnection.Dispose();
                if (sqlConnection2 != null)
                {
                    sqlConnection2.Dispose();
                }
                if (sqlConnection3 != null)
                {
                    sqlConnection3.Dispose();
                }
                throw ex;
            }
            // Reached only when candidate rows existed. The result is 'S' or 'N' followed by the
            // period text, or 'N' alone when no rule was chosen.
            retEncontrou = string.Format("{0}{1}", retEncontrou, strPeriodo);
            return result;
        }

        public static double GetSaldoProduto(SqlConnection conn, string Produto, string Localizacao)
        {
            double result = 0.0;
            SqlCommand objeto = new SqlCommand();
            objeto.Connection = conn;
            try
            {
                if (Localizacao.Trim().Length == 0)
                {
                    objeto.CommandText = "SaldoProduto_Pro";
                    objeto.CommandType = CommandType.StoredProcedure;
                    objeto.Parameters.Add("@ReturnValue", SqlDbType.Int).Value = 0;
                    objeto.Parameters["@ReturnValue"].Direction = ParameterDirection.ReturnValue;
                    objeto.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                    objeto.Parameters.Add("@Existencia", SqlDbType.Money).Value = 0.0;
                    objeto.Parameters["@Existencia"].Direction = ParameterDirection.InputOutput;
                    objeto.ExecuteNonQuery();
                    result = drdouble(objeto.Parameters["@Existencia"].Value);
                }
                else
                {
                    objeto.CommandText = "SaldoProduto_ProLoc";
                    objeto.CommandType = CommandType.StoredProcedure;
                    objeto.Parameters.Add("@ReturnValue", SqlDbType.Int).Value = 0;
                    objeto.Parameters["@ReturnValue"].Direction = ParameterDirection.ReturnValue;
                    objeto.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                    objeto.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = Localizacao;
                    objeto.Parameters.Add("@Existencia", SqlDbType.Money).Value = 0.0;
                    objeto.Parameters["@Existencia"].Direction = ParameterDirection.InputOutput;
                    objeto.ExecuteNonQuery();
                    result = drdouble(objeto.Parameters["@Existencia"].Value);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            objeto.Dispose();
            return result;
        }

        /// <summary>
        /// Tells whether a date may be used for postings. It must be non-blank, parse with the
        /// current culture, and fall on or after both the year in ParamGeral.AnoCalculo and, when
        /// set, the date in DataEmAberto. Missing parameters (no row or an empty AnoCalculo) and
        /// read errors give false. Text shorter than seven characters that still parses throws from
        /// Substring.
        /// </summary>
        public static bool VerDatas(SqlConnection conn, string Data)
        {
            bool result = false;
            if (Data.Trim() == "")
            {
                return false;
            }
            try
            {
                DateTime.Parse(Data);
            }
            catch (Exception)
            {
                return false;
            }
            string text = "";
            string text2 = "";
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = conn;
                sqlCommand.CommandText = "Select AnoCalculo, DataEmAberto from ParamGeral";
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    text = sqlDataReader["AnoCalculo"].ToString();
                    text2 = sqlDataReader["DataEmAberto"].ToString();
                }
                sqlDataReader.Close();
                sqlCommand.Dispose();
            }
            catch (Exception)
            {
                return false;
            }
            if (text == "")
            {
                return false;
            }
            string text3 = Data.Substring(0, 4);
            int num = drint(Data.Substring(5, 2));
            // The year test compares the first four characters of Data with AnoCalculo as text.
            // DataEmAberto, when set, is compared with the whole Data text, so Data must use the
            // yyyy-MM-dd layout for the order to hold.
            if (text3.CompareTo(text) < 0)
            {
                return false;
            }
            if (text2.Trim().Length != 0 && Data.CompareTo(text2) < 0)
            {
                return false;
            }
            result = true;
            return result;
        }

        /// <summary>
        /// Left-pads strZerar with copies of chr up to intComp characters; longer text is returned
        /// as it is, never cut. Example: Zerar('42', 8, '0') gives '00000042'. chr is inserted
        /// whole count times, so a multi-character chr makes the result longer than intComp.
        /// </summary>
        public static string Zerar(string strZerar, int intComp, string chr)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (strZerar.Length >= intComp)
            {
                return strZerar;
            }
            int count = intComp - strZerar.Length;
            stringBuilder.Insert(0, chr, count);
            stringBuilder.Append(strZerar);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Right-pads in the same way: ZerarD('42', 5, ' ') gives '42   '.
        /// </summary>
        public static string ZerarD(string strZerar, int intComp, string chr)
        {
            StringBuilder stringBuilder = new StringBuilder(strZerar);
            if (strZerar.Length >= intComp)
            {
                return strZerar;
            }
            int count = intComp - strZerar.Length;
            stringBuilder.Insert(strZerar.Length, chr, count);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns the first row's value of one field, or null when the query returns no row; a
        /// NULL column gives DBNull. Table, field and strSQL_Adicional are placed into the SQL text
        /// as given, and only the key value is a parameter; the extra SQL is appended only in the
        /// keyed form. The reader is indexed by strCampoResult, so it must be a plain column name
        /// or alias.
        /// </summary>
        private static object ResultaCampo(string strTabela, string strCampoResult, string strCampoChave, string strChave, string strSQL_Adicional, SqlConnection connLiga, SqlTransaction trans)
        {
            StringBuilder stringBuilder = new StringBuilder();
            object result;
            bool usaChave = false;
            // The unkeyed form is used only when both the key column and the key value are empty.
            // It reads whichever row the server returns first, as in the ParamGeralDiv read in
            // ProximoNumTabTipoMov.
            if (strCampoChave == "" && strChave == "")
            {
                stringBuilder.Append("select ");
                stringBuilder.Append(strCampoResult);
                stringBuilder.Append("  from  ");
                stringBuilder.Append(strTabela);
                stringBuilder.Append(" with (nolock) ");
            }
            else
            {
                stringBuilder.Append("select ");
                stringBuilder.Append(strCampoResult);
                stringBuilder.Append("  from  ");
                stringBuilder.Append(strTabela);
                stringBuilder.Append(" with (nolock) where ");
                stringBuilder.Append(strCampoChave);
                stringBuilder.Append("=@Chave ");
                stringBuilder.Append(strSQL_Adicional);
                usaChave = true;
            }
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = connLiga;
            if (trans != null)
            {
                sqlCommand.Transaction = trans;
            }
            if (usaChave)
            {
                sqlCommand.Parameters.AddWithValue("@Chave", strChave ?? "");
            }
            sqlCommand.CommandText = stringBuilder.ToString();
            try
            {
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                object obj = null;
                if (sqlDataReader.Read())
                {
                    obj = sqlDataReader[strCampoResult];
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                result = obj;
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Proposes the next document number for a movement type as an eight-digit zero-padded
        /// string, without storing it; ActTipoMov does that. The default is TabTipoMov.UltNumero +
        /// 1. Types numbered per month restart from the movement table of their module. When
        /// NaoAlteraNumerador is 1, types under hash control or copies of originals continue from
        /// the highest number already used in that year. Unknown types return an empty string.
        /// </summary>
        public static string ProximoNumTabTipoMov(SqlConnection conn, SqlTransaction trans, string strTipo, string strPData)
        {
            string result = "";
            int num = 0;
            string text = "";
            string text2 = "";
            bool flag = false;
            int num2 = 0;
            try
            {
                // This is an unkeyed ResultaCampo read; a missing row gives null, which drint
                // turns into 0.
                num2 = drint(ResultaCampo("ParamGeralDiv", "NaoAlteraNumerador", "", "", "", conn, trans));
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = conn;
                if (trans != null)
                {
                    sqlCommand.Transaction = trans;
                }
                // IncrementaMes is wrapped in IsNull and aliased, so a NULL value reads as 0.
                sqlCommand.CommandText = "Select UltNumero,MIncrementaMes=IsNull(IncrementaMes,0),ControloHash,Modulo,CopiaDocumentoOriginal,CopiaDocumentoOriginal_Manual,CopiaDocumentoOriginal_Integrado from TabTipoMov With (NoLock) where Codigo=@Tipo";
                sqlCommand.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    // Keeping only the last eight digits and padding to eight means an UltNumero
                    // of 41 gives '00000042', and 123456789 + 1 gives '23456790'. The fixed width
                    // is what lets the string ORDER BY Numero and the CompareTo calls elsewhere
                    // follow numeric order.
                    result = (drint(sqlDataReader["UltNumero"]) + 1).ToString();
                    result = result.Trim();
                    if (result.Length > 8)
                    {
                        result = result.Substring(result.Length - 8, 8);
                    }
                    result = Zerar(result, 8, "0");
                    text2 = sqlDataReader["Modulo"].ToString();
                    num = drint(sqlDataReader["MIncrementaMes"]);
                    // Hash-controlled types never use monthly numbering. When NaoAlteraNumerador
                    // is 1, hash-controlled and copy-of-original types switch to the yearly
                    // numbering below.
                    if (drint(sqlDataReader["ControloHash"]) == 1)
                    {
                        num = 0;
                    }
                    if (drint(sqlDataReader["ControloHash"]) == 1 || drint(sqlDataReader["CopiaDocumentoOriginal"]) == 1)
                    {
                        if (num2 == 1)
                        {
                            num = 0;
                            flag = true;
                        }
                    }
                }
                sqlDataReader.Close();
                // Monthly numbering: the module code maps to its movement table (CL and FC to
                // MovCliente, FO and FF to MovFornece, ST to MovProduto, BA to MovBanco, CA to
                // MovCaixa). An unmapped module keeps UltNumero + 1.
                if (num == 1 && strPData.Trim() != "")
                {
                    if (text2 == "CL" || text2 == "FC")
                    {
                        text = "MovCliente";
                    }
                    if (text2 == "FO" || text2 == "FF")
                    {
                        text = "MovFornece";
                    }
                    if (text2 == "ST")
                    {
                        text = "MovProduto";
                    }
                    if (text2 == "BA")
                    {
                        text = "MovBanco";
                    }
                    if (text2 == "CA")
                    {
                        text = "MovCaixa";
                    }
                    if (text.Trim() != "")
                    {
                        result = "00000000";
                        sqlCommand = new SqlCommand();
                        if (trans != null)
                        {
                            sqlCommand.Transaction = trans;
                        }
                        sqlCommand.Connection = conn;
                        // Only the table name is formatted into the SQL, and it comes from the
                        // fixed list above. The month key is the first seven characters of
                        // strPData, year and month with their separator, matched against
                        // substring(Data,1,7) on the server, so strPData must be at least seven
                        // characters.
                        sqlCommand.CommandText = string.Format("Select Top 1 Numero From {0} with (NoLock) Where Tipo=@Tipo and substring(Data,1,7)=@data Order by Numero Desc ", text);
                        sqlCommand.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
                        sqlCommand.Parameters.Add("@data", SqlDbType.VarChar, 7).Value = strPData.Substring(0, 7);
                        SqlDataReader sqlDataReader2 = sqlCommand.ExecuteReader();
                        if (sqlDataReader2.Read())
                        {
                            result = (drint(sqlDataReader2["Numero"]) + 1).ToString();
                            result = result.Trim();
                            if (result.Length > 8)
                            {
                                result = result.Substring(result.Length - 8, 8);
                            }
                            result = Zerar(result, 8, "0");
                        }
                        else
                        {
                            // With no movement in that month yet, the number is the two-digit
                            // month followed by 000001; month 3 gives '03000001'.
                            text = strPData.Substring(5, 2);
                            text = Zerar(text, 2, "0");
                            result = string.Format("{0}{1}", text, Zerar("1", 6, "0"));
                        }
                        sqlDataReader2.Close();
                        sqlDataReader2.Dispose();
                    }
                }
                // Yearly numbering takes the highest Numero for the type in the year given by the
                // first four characters of strPData, plus one. The result is '00000001' when the
                // year has no movement or the module maps to no table.
                if (flag)
                {
                    text = "";
                    if (text2 == "CL" || text2 == "FC")
                    {
                        text = "MovCliente";
                    }
                    if (text2 == "FO" || text2 == "FF")
                    {
                        text = "MovFornece";
                    }
                    if (text2 == "ST")
                    {
                        text = "MovProduto";
                    }
                    if (text2 == "BA")
                    {
                        text = "MovBanco";
                    }
                    if (text2 == "CA")
                    {
                        text = "MovCaixa";
                    }
                    result = "00000001";
                    if (text.Trim() != "")
                    {
                        sqlCommand = new SqlCommand();
                        if (trans != null)
                        {
                            sqlCommand.Transaction = trans;
                        }
                        sqlCommand.Connection = conn;
                        sqlCommand.CommandText = string.Format("Select Top 1 Numero From {0} with (NoLock) Where Tipo=@Tipo and Ano=@Ano Order by Numero Desc ", text);
                        sqlCommand.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
                        sqlCommand.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = strPData.Substring(0, 4);
                        SqlDataReader sqlDataReader3 = sqlCommand.ExecuteReader();
                        if (sqlDataReader3.Read())
                        {
                            result = (drint(sqlDataReader3["Numero"]) + 1).ToString();
                        }
                        sqlDataReader3.Close();
                        sqlDataReader3.Dispose();
                        result = result.Trim();
                        if (result.Length > 8)
                        {
                            result = result.Substring(result.Length - 8, 8);
                        }
                        result = Zerar(result, 8, "0");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Stores Numero as the type's UltNumero only when it sorts after the stored value as text,
        /// so numbers must be zero-padded to the same width for this to be a numeric 'greater
        /// than'. An unknown type reads as '', and the update then matches no row.
        /// </summary>
        public static void ActTipoMov(SqlConnection conn, SqlTransaction trans, string Tipo, string Numero)
        {
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = conn;
                if (trans != null)
                {
                    sqlCommand.Transaction = trans;
                }
                sqlCommand.CommandText = "Select UltNumero from TabTipoMov Where Codigo=@TipoMov";
                sqlCommand.Parameters.Add("@TipoMov", SqlDbType.VarChar, 10).Value = Tipo;
                string text = "";
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    text = sqlDataReader["UltNumero"].ToString();
                }
                sqlDataReader.Close();
                if (Numero.CompareTo(text) > 0)
                {
                    // The SELECT's @TipoMov parameter stays on the command and is reused by the
                    // UPDATE.
                    sqlCommand.Parameters.Add("@UltNumero", SqlDbType.VarChar, 8).Value = Numero;
                    sqlCommand.CommandText = "Update TabTipoMov Set UltNumero=@UltNumero Where Codigo=@TipoMov";
                    sqlCommand.ExecuteNonQuery();
                }
                sqlCommand.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Formats with exactly dec decimals, at least one integer digit, no grouping and the
        /// current culture's separator: 1234.5 with dec 2 gives '1234.50' or '1234,50'. The
        /// trailing '0' keeps the last place, so all dec places appear. dec must be at least 1,
        /// since new string('#', -1) throws.
        /// </summary>
        public static string FDNum1(double valor, int dec)
        {
            string text = new string('#', dec - 1);
            string format = "##############0." + text + "0";
            return valor.ToString(format);
        }

        /// <summary>
        /// Same as FDNum1 but with digit grouping: 1234.5 with dec 2 gives '1,234.50' in an
        /// invariant-style culture. CheckLimitesFS uses it for the limit amounts in its messages.
        /// </summary>
        public static string FDNum(double valor, int dec)
        {
            string text = new string('#', dec - 1);
            string format = "###,###,###,###,##0." + text + "0";
            return valor.ToString(format);
        }

        /// <summary>
        /// Turns the current culture's decimal separator into '.', which gives culture-independent
        /// text for hashing and signing. In a '.' culture it changes nothing.
        /// </summary>
        public static string AlteraSepValorParaPonto(string valor)
        {
            string numberDecimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            valor = valor.Replace(numberDecimalSeparator, ".");
            return valor;
        }

        /// <summary>
        /// Turns '.' into the current culture's decimal separator, so text written with '.' can be
        /// parsed by culture-aware calls.
        /// </summary>
        public static string AlteraSepValorParaSistema(string valor)
        {
            string numberDecimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            valor = valor.Replace(".", numberDecimalSeparator);
            return valor;
        }

        /// <summary>
        /// Builds and signs the control hash of a sales or purchase document. TabTipoMov decides
        /// whether hash control applies; copies of originals always get it, together with a copy
        /// note. Under hash control, ControloNumeroData must pass first. Then the text
        /// 'Data;DataSys;Tipo Ano/Numero;Total;previous hash' is signed with RSA-SHA1, chaining
        /// each document to the one numbered before it in the same type and year. Results come back
        /// through the out parameters, with refHashControl 1 when a hash was made; every error is
        /// thrown.
        /// </summary>
        public static void GeraHash(SqlConnection conn, SqlTransaction trans, string Keyp, string Tipo, string Numero, string Data, string DataSys, double TotalDoc, double TotalIRS, string TipoEntidade, string NumeroRecuperado, string SerieRecuperada, out string refHash, out int refHashControl, out string refNotaCertificacao)
        {
            refHash = "";
            refHashControl = 0;
            refNotaCertificacao = "";
            int intControloHash = 0;
            int intCopiaOriginal = 0;
            string strClassifica = "";
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = conn;
            if (trans != null)
            {
                sqlCommand.Transaction = trans;
            }
            try
            {
                sqlCommand.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                // A type missing from TabTipoMov throws before anything is signed.
                sqlCommand.CommandText = "Select ControloHash, CopiaDocumentoOriginal, TipoMovClassifica from TabTipoMov Where Codigo=@Tipo";
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    intControloHash = drint(sqlDataReader["ControloHash"]);
                    intCopiaOriginal = drint(sqlDataReader["CopiaDocumentoOriginal"]);
                    strClassifica = sqlDataReader["TipoMovClassifica"].ToString();
                }
                else
                {
                    sqlDataReader.Close();
                    sqlDataReader.Dispose();
                    sqlCommand.Dispose();
                    throw new Exception("Tipo de Movimento Não Encontrado!");
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                sqlCommand.Dispose();
                // Without hash control the note stays the fixed certification text. For a copy of
                // an original, the note names the classification, series and number of the source
                // document, and hash control is forced on.
                if (intCopiaOriginal == 1)
                {
                    refNotaCertificacao = string.Format("Cópia do documento original-{0} M {1}/{2}", strClassifica, SerieRecuperada, NumeroRecuperado);
                    intControloHash = 1;
                }
                else
                {
                    refNotaCertificacao = "Processado por Programa Certificado nº. 1458/AT - Verb@";
                }
                if (intControloHash == 1)
                {
                    // A later-dated or higher-numbered movement of this type and year throws here,
                    // so signatures are only made in number and date order.
                    if (!ControloNumeroData(conn, trans, Tipo, Numero, Data))
                    {
                        throw new Exception(string.Format("Existem movimentos com número ou data superior para o tipo de movimento {0}", Tipo));
                    }
                    // DataSys is parsed with the current culture and rewritten with a 'T' between
                    // date and time. The year is the first four characters of Data, so Data must
                    // start with the year.
                    DateTime dateTime = DateTime.Parse(DataSys);
                    string strDataSys = dateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                    string strAno = Data.Substring(0, 4);
                    // The total signed is the document total plus withholding, always with two
                    // decimals and '.' as separator: 100.1 + 0 gives '100.10'.
                    string strTotal = FDNum1(TotalDoc + TotalIRS, 2);
                    strTotal = AlteraSepValorParaPonto(strTotal);
                    refHashControl = 1;
                    string strLastHash = string.Empty;
                    SqlCommand sqlCommand2 = new SqlCommand();
                    sqlCommand2.Connection = conn;
                    if (trans != null)
                    {
                        sqlCommand2.Transaction = trans;
                    }
                    sqlCommand2.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    sqlCommand2.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    sqlCommand2.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = strAno;
                    StringBuilder stringBuilder = new StringBuilder();
                    // The previous hash is the one on the highest Numero below this one for the
                    // same type and year. It is read from MovCliente for TipoEntidade 'C' and from
                    // MovFornece for anything else, and the first document of a year chains to an
                    // empty string. The Numero comparison is on zero-padded text.
                    stringBuilder.Append("Select Top 1 [Hash] as LastHash ");
                    if (TipoEntidade == "C")
                    {
                        stringBuilder.AppendFormat("from MovCliente ");
                    }
                    else
                    {
                        stringBuilder.AppendFormat("from MovFornece ");
                    }
                    stringBuilder.Append("Where Tipo = @Tipo ");
                    stringBuilder.Append(" and Numero < @Numero ");
                    stringBuilder.Append(" and Ano=@Ano ");
                    stringBuilder.Append(" Order By Numero Desc ");
                    sqlCommand2.CommandText = stringBuilder.ToString();
                    SqlDataReader sqlDataReader2 = sqlCommand2.ExecuteReader();
                    if (sqlDataReader2.Read())
                    {
                        strLastHash = sqlDataReader2["LastHash"].ToString();
                    }
                    sqlDataReader2.Close();
                    sqlDataReader2.Dispose();
                    // Layout example for type FT, number 00000042 and total 100.10:
                    // '<Data>;<DataSys>;FT <Ano>/00000042;100.10;<previous hash>'. Any change in
                    // field order, separators or number formatting changes this signature and
                    // every one chained after it.
                    string strToHash = string.Format("{0};{1};{2} {3}/{4};{5};{6}", new object[]
					{
						Data,
						strDataSys,
						Tipo,
						strAno,
						Numero,
						strTotal,
						strLastHash
					});
                    // The eight key parts are decrypted with Keyp and reach Assina_Nova, which
                    // reads each of them as Base64 text.
                    clsEncripta clsEncripta = new clsEncriptaClass();
                    string modulus = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.modulus, 475869);
                    string exponent = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.exponent, 475869);
                    string p = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.p, 475869);
                    string q = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.q, 475869);
                    string dp = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.dp, 475869);
                    string dq = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.dq, 475869);
                    string inverseQ = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.inverseQ, 475869);
                    string d = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.d, 475869);
                    refHash = Assina_Nova(strToHash, modulus, exponent, p, q, dp, dq, inverseQ, d);
                    // The note takes the characters at positions 0, 10, 20 and 30 of the Base64
                    // signature, so the signature must be at least 31 characters long, followed by
                    // a fixed suffix. For a copy of an original, the copy text is then appended.
                    if (refHash.Trim().Length != 0)
                    {
                        refNotaCertificacao = string.Format("{0}{1}{2}{3}-Processado por Programa Certificado nº 1458/AT", new object[]
						{
							refHash.Substring(0, 1),
							refHash.Substring(10, 1),
							refHash.Substring(20, 1),
							refHash.Substring(30, 1)
						});
                        if (intCopiaOriginal == 1)
                        {
                            refNotaCertificacao = string.Format("{0} Cópia do documento original-{1} M{2}/{3}", new object[]
							{
								refNotaCertificacao,
								strClassifica,
								SerieRecuperada,
								NumeroRecuperado
							});
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds a text dump of a sales document, with header fields once and then the listed line
        /// fields for every MovProduto row, encrypts it and optionally stores it in
        /// MovCliente.Hash_Jalridor. Values are wrapped in brackets and separated by '§', and a
        /// second '§' starts each line, e.g. '[FT]§[00000042]...§§[line field]§[line field]§§[next
        /// line]'. BuildSQL inner-joins MovProduto, so a document without lines produces an empty
        /// dump. The encrypted text is returned.
        /// </summary>
        public static string NewHashJalridor(SqlConnection conn, SqlTransaction trans, string Keyp, string Tipo, string Numero, string Ano, bool Update, string VersaoMov)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string text = "";
            string text2 = "";
            List<udtHashField> list = new List<udtHashField>();
            string order = "";
            text2 = "MovCliente";
            // Every entry except the line count leaves RecordField empty. AppendCampoToArray then
            // derives it from the text after ' as' or after the table prefix, so MovCliente.Tipo
            // is read back as 'Tipo'.
            AppendCampoToArray(list, "MovCliente.Tipo", false, "", false, "Tipo", "");
            AppendCampoToArray(list, "MovCliente.Numero", false, "", false, "Número", "");
            AppendCampoToArray(list, "MovCliente.Data", false, "", false, "Data", "");
            AppendCampoToArray(list, "MovCliente.Ano", false, "", false, "Ano", "");
            AppendCampoToArray(list, "MovCliente.Codigo", false, "", false, "Código Cliente", "");
            AppendCampoToArray(list, "MovCliente.Descricao", false, "", false, "Nome Cliente", "");
            AppendCampoToArray(list, "MovCliente.Contribuinte", false, "", false, "NIF", "");
            AppendCampoToArray(list, "MovCliente.Morada", false, "", false, "Morada Faturação", "");
            AppendCampoToArray(list, "MovCliente.Local", false, "", false, "Local Faturação", "");
            AppendCampoToArray(list, "MovCliente.CodPostal", false, "", false, "Cód. Postal Faturação", "");
            AppendCampoToArray(list, "MovCliente.Pais", false, "", false, "País Faturação", "");
            AppendCampoToArray(list, "MovCliente.Afecta", false, "", false, "Af. Cliente", "");
            AppendCampoToArray(list, "MovCliente.Utilizador", false, "", false, "Utilizador", "");
            AppendCampoToArray(list, "MovCliente.Matricula", false, "", false, "Matrícula", "");
            AppendCampoToArray(list, "MovCliente.Carga", false, "", false, "Local de Carga (Composto)", "");
            AppendCampoToArray(list, "MovCliente.Descarga", false, "", false, "Local de Descarga (Composto)", "");
            AppendCampoToArray(list, "MovCliente.NotaCertificacao", false, "", false, "Nota de Certificação", "");
            AppendCampoToArray(list, "MovCliente.VersaoApp", false, "", false, "Versão Registo", "");
            AppendCampoToArray(list, "MovCliente.TabIva1", false, "", false, "Tab. IVA 1", "");
            AppendCampoToArray(list, "MovCliente.TabIva2", false, "", false, "Tab. IVA 2", "");
            AppendCampoToArray(list, "MovCliente.TabIva3", false, "", false, "Tab. IVA 3", "");
            AppendCampoToArray(list, "MovCliente.TabIva4", false, "", false, "Tab. IVA 4", "");
            AppendCampoToArray(list, "MovCliente.TaxIva1", true, "", false, "% IVA 1", "");
            AppendCampoToArray(list, "MovCliente.TaxIva2", true, "", false, "% IVA 2", "");
            AppendCampoToArray(list, "MovCliente.TaxIva3", true, "", false, "% IVA 3", "");
            AppendCampoToArray(list, "MovCliente.TaxIva4", true, "", false, "% IVA 4", "");
            AppendCampoToArray(list, "MovCliente.Valor1", true, "", false, "Inc. IVA 1", "");
            AppendCampoToArray(list, "MovCliente.Valor2", true, "", false, "Inc. IVA 2", "");
            AppendCampoToArray(list, "MovCliente.Valor3", true, "", false, "Inc. IVA 3", "");
            AppendCampoToArray(list, "MovCliente.Valor4", true, "", false, "Inc. IVA 4", "");
            AppendCampoToArray(list, "MovCliente.Desconto1", true, "", false, "Val. Desconto 1", "");
            AppendCampoToArray(list, "MovCliente.Desconto2", true, "", false, "Val. Desconto 2", "");
            AppendCampoToArray(list, "MovCliente.Desconto3", true, "", false, "Val. Desconto 3", "");
            AppendCampoToArray(list, "MovCliente.Desconto4", true, "", false, "Val. Desconto 4", "");
            AppendCampoToArray(list, "MovCliente.ValIva1", true, "", false, "Val. IVA 1", "");
            AppendCampoToArray(list, "MovCliente.ValIva2", true, "", false, "Val. IVA 2", "");
            AppendCampoToArray(list, "MovCliente.ValIva3", true, "", false, "Val. IVA 3", "");
            AppendCampoToArray(list, "MovCliente.ValIva4", true, "", false, "Val. IVA 4", "");
            AppendCampoToArray(list, "MovCliente.IncidIRS", true, "", false, "Inc. Ret. Fonte", "");
            AppendCampoToArray(list, "MovCliente.ValorIRS", true, "", false, "Val. Ret. Fonte", "");
            AppendCampoToArray(list, "MovCliente.DescFinPer", true, "", false, "% Desc. Final", "");
            AppendCampoToArray(list, "MovCliente.DescFinVal", true, "", false, "Val. Desc. Final", "");
            AppendCampoToArray(list, "MovCliente.DescontoPP", true, "", false, "Desconto PP", "");
            AppendCampoToArray(list, "MovCliente.DescontoFinanceiroPERC", true, "", false, "% Desc. Financeiro", "");
            AppendCampoToArray(list, "MovCliente.DescontoFinanceiro", true, "", false, "Val. Desc. Financeiro", "");
            AppendCampoToArray(list, "MovCliente.Valor", true, "", false, "Total Ilíquido", "");
            AppendCampoToArray(list, "MovCliente.IVA", true, "", false, "Total IVA", "");
            AppendCampoToArray(list, "MovCliente.Desconto", true, "", false, "Valor Desconto", "");
            AppendCampoToArray(list, "MovCliente.TotalDoc", true, "", false, "Total Documento", "");
            AppendCampoToArray(list, "MovCliente.CondPag", false, "", false, "Cond. Pagamento", "");
            AppendCampoToArray(list, "MovCliente.DataVenc", false, "", false, "Dt. Vencimento", "");
            AppendCampoToArray(list, "MovCliente.PagaComo", false, "", false, "Forma Pag.", "");
            AppendCampoToArray(list, "MovCliente.Observa", false, "", false, "Observações Gerais", "");
            AppendCampoToArray(list, "MovCliente.Cambio", false, "", false, "Câmbio", "");
            AppendCampoToArray(list, "MovCliente.ValCambio", true, "", false, "Val. Câmbio", "");
            AppendCampoToArray(list, "MovCliente.DataSys", false, "yyyy-MM-ddTHH:mm:ss", false, "Dt. Sistema", "");
            AppendCampoToArray(list, "MovCliente.TabIva1MotivoIse", false, "", false, "Motivo Isenção IVA 1", "");
            AppendCampoToArray(list, "MovCliente.TabIva2MotivoIse", false, "", false, "Motivo Isenção IVA 2", "");
            AppendCampoToArray(list, "MovCliente.TabIva3MotivoIse", false, "", false, "Motivo Isenção IVA 3", "");
            AppendCampoToArray(list, "MovCliente.TabIva4MotivoIse", false, "", false, "Motivo Isenção IVA 4", "");
            AppendCampoToArray(list, "MovCliente.AtDocCodeID", false, "", false, "Id. AT", "");
            AppendCampoToArray(list, "MovCliente.TipoRetencao", false, "", false, "Tipo Ret. Fonte", "");
            AppendCampoToArray(list, "MovCliente.MotivoRetencao", false, "", false, "Motivo Ret. Fonte", "");
            AppendCampoToArray(list, "MovCliente.IvaCaixa_DataVenc", false, "", false, "Dt. Venc. IVA - Reg. Caixa", "");
            // Transport columns are wrapped in IsNull because DadosTransporte is left-joined, so a
            // document without transport data gets empty strings instead of NULL.
            AppendCampoToArray(list, "IsNull(DadosTransporte.Data_Inicio,'') as Data_Inicio", false, "", false, "Dt. Ini. de Transporte", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Hora_Inicio,'') as Hora_Inicio", false, "", false, "Hr. Ini. de Transporte", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Data_Fim,'') as Data_Fim", false, "", false, "Dt. Fim de Transporte", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Hora_Fim,'') as Hora_Fim", false, "", false, "Hr. Fim de Transporte", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Data_Recepcao,'') as Data_Recepcao", false, "", false, "Dt. de Receção", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Data_Entrega,'') as Data_Entrega", false, "", false, "Dt. de Entrega", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Carga_EntregaID,'') as Carga_EntregaID", false, "", false, "Identificador de Carga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Carga_ArmazemDescricao,'') as Carga_ArmazemDescricao", false, "", false, "Armazém de Carga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Carga_Localizacao,'') as Carga_Localizacao", false, "", false, "Localização de Carga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Carga_CodPostal,'') as Carga_CodPostal", false, "", false, "Cód. Postal de Carga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Carga_Rua,'') as Carga_Rua", false, "", false, "Rua de Carga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Carga_Policia,'') as Carga_Policia", false, "", false, "Nº. Polícia de Carga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Carga_Morada,'') as Carga_Morada", false, "", false, "Morada de Carga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Carga_Localidade,'') as Carga_Localidade", false, "", false, "Localidade de Carga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Carga_Distrito,'') as Carga_Distrito", false, "", false, "Distrito de Carga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Carga_Pais,'') as Carga_Pais", false, "", false, "País de Carga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Descarga_EntregaID,'') as Descarga_EntregaID", false, "", false, "Identificador de Descarga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Descarga_ArmazemDescricao,'') as Descarga_ArmazemDescricao", false, "", false, "Armazém de Descarga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Descarga_Localizacao,'') as Descarga_Localizacao", false, "", false, "Localizacação de Descarga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Descarga_CodPostal,'') as Descarga_CodPostal", false, "", false, "Cód. Postal de Descarga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Descarga_Rua,'') as Descarga_Rua", false, "", false, "Rua de Descarga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Descarga_Policia,'') as Descarga_Policia", false, "", false, "Nº. Polícia de Descarga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Descarga_Morada,'') as Descarga_Morada", false, "", false, "Morada de Descarga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Descarga_Localidade,'') as Descarga_Localidade", false, "", false, "Localidade de Descarga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Descarga_Distrito,'') as Descarga_Distrito", false, "", false, "Distrito de Descarga", "");
            AppendCampoToArray(list, "IsNull(DadosTransporte.Descarga_Pais,'') as Descarga_Pais", false, "", false, "País de Descarga", "");
            // The line-count expression passes its RecordField explicitly. Its own text contains '
            // as MPro' before the alias, so the automatic rule would pick the wrong name.
            AppendCampoToArray(list, "IsNull((Select Count(NumRegisto) from MovProduto as MPro Where MPro.Tipo = MovCliente.Tipo and MPro.Numero = MovCliente.Numero and MPro.Ano = MovCliente.Ano),0) as ContagemPro ", false, "", false, "Contagem de Linhas", "ContagemPro");
            // Line fields whose names clash with header columns (Tipo, Numero, Ano, Codigo,
            // Descricao, ValorIRS, DataSys) are aliased, so each reader lookup by RecordField
            // reaches the intended table.
            AppendCampoToArray(list, "MovProduto.CliFor", false, "", true, "Tipo Terceiro", "");
            AppendCampoToArray(list, "MovProduto.Tipo as TipoPro", false, "", true, "Tipo Movimento", "");
            AppendCampoToArray(list, "MovProduto.Numero as NumeroPro", false, "", true, "Número", "");
            AppendCampoToArray(list, "MovProduto.Ano as AnoPro", false, "", true, "Ano", "");
            AppendCampoToArray(list, "MovProduto.Terceiro", false, "", true, "Terceiro", "");
            AppendCampoToArray(list, "MovProduto.AfectaStk", false, "", true, "Af. Stocks", "");
            AppendCampoToArray(list, "MovProduto.Codigo as ProCodigo", false, "", true, "Código Produto", "");
            AppendCampoToArray(list, "MovProduto.Descricao as ProDesc", false, "", true, "Descrição Produto", "");
            AppendCampoToArray(list, "MovProduto.Unidade", false, "", true, "Unidade", "");
            AppendCampoToArray(list, "MovProduto.QuantNormal", true, "", true, "Quantidade", "");
            AppendCampoToArray(list, "MovProduto.Preco", true, "", true, "Preço", "");
            AppendCampoToArray(list, "MovProduto.PrecoAplicado", true, "", true, "Preço Aplicado", "");
            AppendCampoToArray(list, "MovProduto.ValorIliq", true, "", true, "Valor Ilíquido", "");
            AppendCampoToArray(list, "MovProduto.DescontoPer1", true, "", true, "% Desc. 1", "");
            AppendCampoToArray(list, "MovProduto.DescontoPer2", true, "", true, "% Desc. 2", "");
            AppendCampoToArray(list, "MovProduto.DescontoPer3", true, "", true, "% Desc. 3", "");
            AppendCampoToArray(list, "MovProduto.DescontoPerGeral", true, "", true, "% Desc. Geral", "");
            AppendCampoToArray(list, "MovProduto.ValDesconto1", true, "", true, "Val. Desc. 1", "");
            AppendCampoToArray(list, "MovProduto.ValDesconto2", true, "", true, "Val. Desc. 2", "");
            AppendCampoToArray(list, "MovProduto.ValDesconto3", true, "", true, "Val. Desc. 3", "");
            AppendCampoToArray(list, "MovProduto.ValDescontoGeral", true, "", true, "Val. Desc Geral", "");
            AppendCampoToArray(list, "MovProduto.TotalDesconto", true, "", true, "Total Desconto", "");
            AppendCampoToArray(list, "MovProduto.IvaTabela", false, "", true, "Tab. IVA", "");
            AppendCampoToArray(list, "MovProduto.IvaTaxa", true, "", true, "Tax. IVA", "");
            AppendCampoToArray(list, "MovProduto.ValorIva", true, "", true, "Valor IVA", "");
            AppendCampoToArray(list, "MovProduto.ValorIRS as ProValIRS", true, "", true, "Valor Ret. Fonte", "");
            AppendCampoToArray(list, "MovProduto.TaxaIRS", true, "", true, "Tx. Ret. Fonte", "");
            AppendCampoToArray(list, "MovProduto.DataDisposicao", false, "", true, "Data Disponibilização", "");
            AppendCampoToArray(list, "MovProduto.ObsLinha", false, "", true, "Obs. Linha", "");
            AppendCampoToArray(list, "MovProduto.DataSys as DataSysPro", false, "yyyy-MM-ddTHH:mm:ss", true, "Data Sistema", "");
            AppendCampoToArray(list, "MovProduto.Identifica", false, "", true, "Id. Registo", "");
            AppendCampoToArray(list, "MovProduto.IDLinhaEnc", false, "", true, "Id. Linha Encomenda", "");
            AppendCampoToArray(list, "MovProduto.ChaveDevolucao", false, "", true, "Chave Devolução", "");
            AppendCampoToArray(list, "MovProduto.TipoGuia", false, "", true, "Ref. Guia Remessa (Tipo)", "");
            AppendCampoToArray(list, "MovProduto.NumGuia", false, "", true, "Ref. Guia Remessa (Número)", "");
            AppendCampoToArray(list, "MovProduto.DataGuia", false, "", true, "Ref. Guia Remessa (Data)", "");
            AppendCampoToArray(list, "IsNull(MovProduto.NumOrdemGuias,'') as NumOrdemGuias", false, "", true, "Ref. Guia Remessa (Nº. Ordem)", "");
            AppendCampoToArray(list, "IsNull(MovProduto.IdentificaRelacionado,'') as IdentificaRelacionado", false, "", true, "Produto Relacionado", "");
            AppendCampoToArray(list, "MovProduto.GuiaRef", false, "", true, "Ref. Doc. Transporte", "");
            // Ordering by NumRegisto fixes the order in which lines appear in the dump.
            order = "Order By MovProduto.NumRegisto";
            text = BuildSQL(list, text2, "FC", 0, order);
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = conn;
            sqlCommand.Transaction = trans;
            sqlCommand.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            sqlCommand.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            sqlCommand.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            sqlCommand.CommandText = text;
            try
            {
                bool flag = true;
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                while (sqlDataReader.Read())
                {
                    // Header fields are taken from the first row only. The join repeats them on
                    // every row, so the later copies are skipped.
                    if (flag)
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            if (!list[i].CampoLinhas)
                            {
                                if (stringBuilder.Length > 0)
                                {
                                    stringBuilder.Append("§");
                                }
                                // Numbers go through CurToSQL (up to four decimals, '.'
                                // separator), dates through drDateTime in yyyy-MM-ddTHH:mm:ss, and
                                // everything else through ToString, so a NULL becomes empty
                                // brackets.
                                if (list[i].FormatValue)
                                {
                                    stringBuilder.AppendFormat("[{0}]", CurToSQL(drdouble(sqlDataReader[list[i].RecordField])));
                                }
                                else if (list[i].FormatDate.Length != 0)
                                {
                                    stringBuilder.AppendFormat("[{0}]", drDateTime(sqlDataReader[list[i].RecordField]).ToString("yyyy-MM-ddTHH:mm:ss"));
                                }
                                else
                                {
                                    stringBuilder.AppendFormat("[{0}]", sqlDataReader[list[i].RecordField].ToString());
                                }
                            }
                        }
                        flag = false;
                    }
                    // This separator, plus the one written before the first line field, gives the
                    // '§§' that starts each line.
                    stringBuilder.Append("§");
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].CampoLinhas)
                        {
                            if (stringBuilder.Length > 0)
                            {
                                stringBuilder.Append("§");
                            }
                            if (list[i].FormatValue)
                            {
                                stringBuilder.AppendFormat("[{0}]", CurToSQL(drdouble(sqlDataReader[list[i].RecordField])));
                            }
                            else if (list[i].FormatDate.Length != 0)
                            {
                                stringBuilder.AppendFormat("[{0}]", drDateTime(sqlDataReader[list[i].RecordField]).ToString("yyyy-MM-ddTHH:mm:ss"));
                            }
                            else
                            {
                                stringBuilder.AppendFormat("[{0}]", sqlDataReader[list[i].RecordField].ToString());
                            }
                        }
                    }
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            string text3 = stringBuilder.ToString();
            // The dump is encrypted in the TE_Hexa mode with the fixed key set on the next line.
            clsEncripta clsEncripta = new clsEncriptaClass();
            string key = "ENCRYPTION_KEY_PLACEHOLDER";
            text3 = clsEncripta.Encripta(TipoEnc.TE_Hexa, key, text3, 475869);
            // With Update, the command is reused with fresh parameters to write the encrypted text
            // to the document header, and the caller's transaction stays attached.
            if (Update)
            {
                try
                {
                    sqlCommand.CommandText = "Update MovCliente Set Hash_Jalridor=@Hash Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    sqlCommand.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    sqlCommand.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    sqlCommand.Parameters.Add("@Hash", SqlDbType.Text).Value = text3;
                    sqlCommand.ExecuteNonQuery();
                }
                catch (Exception ex2)
                {
                    throw ex2;
                }
            }
            return text3;
        }

        /// <summary>
        /// Formats a number with up to four decimals and '.' as separator, trimming trailing zeros.
        /// 2.5 gives '2.5'; 0.25 gives '.25' and then '0.25'; 0 gives '' and then '0'. A negative
        /// fraction keeps its form, so -0.5 gives '-.5'. Five or more decimals are rounded to four
        /// by the format.
        /// </summary>
        private static string CurToSQL(double valor)
        {
            string text = valor.ToString("#.####");
            text = AlteraSepValorParaPonto(text);
            if (text.Equals(""))
            {
                text = "0";
            }
            if (text.StartsWith("."))
            {
                text = "0" + text;
            }
            return text;
        }

        /// <summary>
        /// Chooses the document hash scheme by movement version. VersaoMov at or above VersaoAssina
        /// uses NewHashJalridor's encrypted dump; older versions sign a ';'-joined list of
        /// MovCliente header fields with the RSA key. Both paths write the result to
        /// MovCliente.Hash_Jalridor when Update is set.
        /// </summary>
        public static string GeraHashJalridor(SqlConnection conn, SqlTransaction trans, string Keyp, string Tipo, string Numero, string Ano, bool Update, string VersaoMov)
        {
            string result = "";
            if (VersaoMov.CompareTo(VersaoAssina) >= 0)
            {
                result = NewHashJalridor(conn, trans, Keyp, Tipo, Numero, Ano, Update, VersaoMov);
            }
            else
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = conn;
                if (trans != null)
                {
                    sqlCommand.Transaction = trans;
                }
                try
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.Append("Select Tipo, Numero, Data, Ano, Codigo, Descricao, Contribuinte, Morada, Local, CodPostal, ");
                    stringBuilder.Append("Pais, Afecta, Modulo, Utilizador, IsNull(Matricula,'') as Matricula, IsNull(DescFinPer,0) as DescFinPer, ");
                    stringBuilder.Append("IsNull(DescFinVal,0) as DescFinVal, IsNull(Carga,'') as Carga, IsNull(Descarga,'') as Descarga, ");
                    stringBuilder.Append("NotaCertificacao, VersaoApp, TabIva1, TabIva2, TabIva3, TabIva4, ");
                    stringBuilder.Append("TaxIva1, TaxIva2, TaxIva3, TaxIva4, Valor1, Valor2, Valor3, Valor4, Desconto1, Desconto2, Desconto3, Desconto4, ");
                    stringBuilder.Append("ValIva1, ValIva2, ValIva3, ValIva4, IsNull(Portes,0) as Portes, IncidIRS, ValorIRS, DescontoPP, DescontoFinanceiroPerc, ");
                    stringBuilder.Append("DescontoFinanceiro, Valor, Iva, Desconto, TotalDoc, VersaoApp ");
                    stringBuilder.Append("From MovCliente ");
                    stringBuilder.Append("Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano");
                    sqlCommand.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    sqlCommand.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    sqlCommand.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    sqlCommand.CommandText = stringBuilder.ToString();
                    StringBuilder stringBuilder2 = new StringBuilder();
                    SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                    // Each field is followed by ';', including the last one. Numbers use
                    // round-trip 'R' text with '.' as separator, so 21 gives '21' and 0.1 gives
                    // '0.1'. A missing document leaves the text empty, and the empty string is
                    // still signed.
                    if (sqlDataReader.Read())
                    {
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Tipo"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Numero"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Data"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Ano"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Codigo"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Descricao"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Contribuinte"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Morada"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Local"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["CodPostal"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Pais"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Afecta"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Modulo"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Utilizador"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Matricula"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Carga"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["Descarga"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["NotaCertificacao"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["VersaoApp"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["TabIva1"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["TabIva2"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["TabIva3"].ToString());
                        stringBuilder2.AppendFormat("{0};", sqlDataReader["TabIva4"].ToString());
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["TaxIva1"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["TaxIva2"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["TaxIva3"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["TaxIva4"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["Valor1"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["Valor2"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["Valor3"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["Valor4"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["Desconto1"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["Desconto2"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["Desconto3"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["Desconto4"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["ValIva1"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["ValIva2"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["ValIva3"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["ValIva4"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["Portes"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["IncidIRS"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["ValorIRS"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["DescFinPer"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["DescFinVal"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["DescontoPP"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["DescontoFinanceiroPerc"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["DescontoFinanceiro"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["Valor"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["Iva"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["Desconto"]).ToString("R")));
                        stringBuilder2.AppendFormat("{0};", AlteraSepValorParaPonto(drdouble(sqlDataReader["TotalDoc"]).ToString("R")));
                    }
                    sqlDataReader.Close();
                    sqlDataReader.Dispose();
                    sqlCommand.Dispose();
                    clsEncripta clsEncripta = new clsEncriptaClass();
                    string modulus = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.modulus, 475869);
                    string exponent = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.exponent, 475869);
                    string p = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.p, 475869);
                    string q = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.q, 475869);
                    string dp = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.dp, 475869);
                    string dq = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.dq, 475869);
                    string inverseQ = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.inverseQ, 475869);
                    string d = clsEncripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.d, 475869);
                    result = Assina_Nova(stringBuilder2.ToString(), modulus, exponent, p, q, dp, dq, inverseQ, d);
                    if (Update)
                    {
                        // The update reuses @Tipo, @Numero and @Ano from the SELECT and adds
                        // @Hash.
                        sqlCommand.CommandText = "Update MovCliente Set Hash_Jalridor=@Hash Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano";
                        sqlCommand.Parameters.Add("@Hash", SqlDbType.Text).Value = result;
                        sqlCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false when the type's movement table already holds a movement of the same type
        /// and year with a later date or a higher number than the ones given. Only CL and FC
        /// modules are checked, against MovCliente; other modules return true, and an unknown type
        /// throws. The year is the first four characters of Data, and dates and numbers are
        /// compared as text.
        /// </summary>
        public static bool ControloNumeroData(SqlConnection conn, SqlTransaction trans, string Tipo, string Numero, string Data)
        {
            bool result = true;
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = conn;
                if (trans != null)
                {
                    sqlCommand.Transaction = trans;
                }
                string strGetModule = "";
                sqlCommand.CommandText = "Select Modulo from TabTipoMov Where Codigo=@Tipo";
                sqlCommand.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    strGetModule = sqlDataReader["Modulo"].ToString();
                }
                else
                {
                    sqlDataReader.Close();
                    sqlDataReader.Dispose();
                    sqlCommand.Dispose();
                    throw new Exception("Tipo de Movimento não Encontrado!");
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
                string text = "";
                if (strGetModule == "CL" || strGetModule == "FC")
                {
                    text = "MovCliente";
                }
                if (text.Trim() != "")
                {
                    sqlCommand.Parameters.Clear();
                    if (trans != null)
                    {
                        sqlCommand.Transaction = trans;
                    }
                    sqlCommand.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    sqlCommand.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Data.Substring(0, 4);
                    sqlCommand.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    sqlCommand.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.Append("Select Top 1 Numero, Data ");
                    stringBuilder.AppendFormat("from {0} with (NoLock) ", text);
                    stringBuilder.Append("Where Tipo=@Tipo ");
                    stringBuilder.Append(" and Ano=@Ano ");
                    stringBuilder.Append(" and Data > @Data ");
                    stringBuilder.Append(" Order By Data Desc ");
                    sqlCommand.CommandText = stringBuilder.ToString();
                    SqlDataReader sqlDataReader2 = sqlCommand.ExecuteReader();
                    // The server already filters on Data > @Data; the CompareTo repeats the test
                    // with the client's string comparison before failing.
                    if (sqlDataReader2.Read() && Data.CompareTo(sqlDataReader2["Data"].ToString()) < 0)
                    {
                        result = false;
                    }
                    sqlDataReader2.Close();
                    sqlDataReader2.Dispose();
                    stringBuilder = new StringBuilder();
                    stringBuilder.Append("Select Top 1 Numero, Data ");
                    stringBuilder.AppendFormat("from {0} with (NoLock) ", text);
                    stringBuilder.Append("Where Tipo=@Tipo ");
                    stringBuilder.Append(" and Ano=@Ano ");
                    stringBuilder.Append(" and Numero > @Numero ");
                    stringBuilder.Append("Order By Numero Desc ");
                    sqlCommand.CommandText = stringBuilder.ToString();
                    SqlDataReader sqlDataReader3 = sqlCommand.ExecuteReader();
                    // Numbers are compared as zero-padded text, so '00000043' is higher than
                    // '00000042' on both the server and the client.
                    if (sqlDataReader3.Read() && Numero.CompareTo(sqlDataReader3["Numero"].ToString()) < 0)
                    {
                        result = false;
                    }
                    sqlDataReader3.Close();
                    sqlDataReader3.Dispose();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Signs the text with RSA and SHA-1 and returns the signature in Base64. Each key part
        /// arrives as Base64 and is decoded into RSAParameters. The text is encoded as
        /// Windows-1252, so characters outside that code page are replaced before signing.
        /// RSACryptoServiceProvider.SignData uses PKCS#1 v1.5 padding, which is deterministic: the
        /// same text and key always give the same signature. Any failure, such as invalid Base64 or
        /// mismatched key parts, is rethrown.
        /// </summary>
        public static string Assina_Nova(string sToHash, string Modulus, string Exponent, string P, string Q, string DP, string DQ, string InverseQ, string D)
        {
            string result = "";
            try
            {
                RSACryptoServiceProvider rsacryptoServiceProvider = new RSACryptoServiceProvider();
                RSAParameters rsaParameters = default(RSAParameters);
                rsaParameters.Modulus = Convert.FromBase64String(Modulus);
                rsaParameters.Exponent = Convert.FromBase64String(Exponent);
                rsaParameters.P = Convert.FromBase64String(P);
                rsaParameters.Q = Convert.FromBase64String(Q);
                rsaParameters.DP = Convert.FromBase64String(DP);
                rsaParameters.DQ = Convert.FromBase64String(DQ);
                rsaParameters.InverseQ = Convert.FromBase64String(InverseQ);
                rsaParameters.D = Convert.FromBase64String(D);
                rsacryptoServiceProvider.ImportParameters(rsaParameters);
                byte[] bytes = Encoding.GetEncoding("Windows-1252").GetBytes(sToHash);
                byte[] rgbSignature = rsacryptoServiceProvider.SignData(bytes, "SHA1");
                result = Convert.ToBase64String(rgbSignature);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Computes a product's average cost with one of three formulas, chosen by
        /// ParamGeral.FormulaPrecoMedioCusto; 0 counts as 1, and any value other than 1 to 3
        /// returns 0. Movements can be limited by date, by NumRegisto and by extra SQL text. A
        /// movement not yet saved is folded in through Afecta, Quantidade and PrecoCusto. Formula 1
        /// divides the total entry value by the total entry quantity; formulas 2 and 3 replay the
        /// movements in date and NumRegisto order as a running average.
        /// </summary>
        public static double CalcPMC(SqlConnection conn, string Produto, string Afecta, double PrecoCusto, double Quantidade, string Data, int NumRegisto, double ValorIliq, string sqlAdicional)
        {
            double result = 0.0;
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                int intFormula = 0;
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = conn;
                sqlCommand.CommandText = "Select FormulaPrecoMedioCusto from ParamGeral";
                intFormula = drint(sqlCommand.ExecuteScalar());
                sqlCommand.Dispose();
                if (intFormula == 0)
                {
                    intFormula = 1;
                }
                SqlCommand sqlCommand2 = new SqlCommand();
                sqlCommand2.Connection = conn;
                sqlCommand2.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                // The filters are collected once and appended to every query below, so
                // sqlAdicional must be a valid SQL fragment that starts with its own 'and'.
                if (Data.Trim().Length != 0)
                {
                    sqlCommand2.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
                    stringBuilder.Append(" and MovProduto.Data <=@Data ");
                }
                if (NumRegisto != 0)
                {
                    sqlCommand2.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = NumRegisto;
                    stringBuilder.Append(" and MovProduto.NumRegisto <= @NumRegisto ");
                }
                if (sqlAdicional.Trim() != "")
                {
                    stringBuilder.Append(sqlAdicional);
                }
                double num2 = 0.0;
                double num3 = 0.0;
                double num4 = 0.0;
                double num5 = 0.0;
                double num6 = 0.0;
                // Formula 1 takes sums over E+ movements minus sums over E- movements, then
                // computes (value - discounts + expenses - invoice-discount adjustments) /
                // quantity. Example: E+ of 10 units worth 100 and E+ of 10 units worth 140 give
                // 240 / 20 = 12. A zero net quantity returns 0.
                if (intFormula == 1)
                {
                    StringBuilder stringBuilder2 = new StringBuilder();
                    stringBuilder2.Append("select Quant=sum(IsNull(quantnormal,0)), ");
                    stringBuilder2.Append("QxP=sum(IsNull(ValorIliq,0)),");
                    stringBuilder2.Append("Desco=sum(IsNull(totaldesconto,0)),");
                    stringBuilder2.Append("Desp=sum(IsNull(valdespesa,0)), ");
                    stringBuilder2.Append("MCalculoFacturaDesconto=sum(IsNull(CalculoFacturaDesconto,0)) ");
                    stringBuilder2.Append("from movproduto With (NoLock) where codigo=@Produto ");
                    stringBuilder2.Append("and afectastk='E+'");
                    stringBuilder2.Append(stringBuilder.ToString());
                    sqlCommand2.CommandText = stringBuilder2.ToString();
                    SqlDataReader sqlDataReader = sqlCommand2.ExecuteReader();
                    if (sqlDataReader.Read())
                    {
                        num2 = drdouble(sqlDataReader["Quant"]);
                        num3 = drdouble(sqlDataReader["Qxp"]);
                        num4 = drdouble(sqlDataReader["Desco"]);
                        num5 = drdouble(sqlDataReader["Desp"]);
                        num6 = drdouble(sqlDataReader["MCalculoFacturaDesconto"]);
                    }
                    sqlDataReader.Close();
                    // The unsaved movement adds only quantity and quantity × cost; it brings no
                    // discounts or expenses.
                    if (Afecta == "E+")
                    {
                        num2 += Quantidade;
                        num3 += Quantidade * PrecoCusto;
                    }
                    stringBuilder2 = new StringBuilder();
                    stringBuilder2.Append("select Quant=sum(IsNull(quantnormal,0)), ");
                    stringBuilder2.Append("QxP=sum(IsNull(ValorIliq,0)),");
                    stringBuilder2.Append("Desco=sum(IsNull(totaldesconto,0)),");
                    stringBuilder2.Append("Desp=sum(IsNull(valdespesa,0)), ");
                    stringBuilder2.Append("MCalculoFacturaDesconto=sum(IsNull(CalculoFacturaDesconto,0)) ");
                    stringBuilder2.Append("from movproduto With (NoLock) where codigo=@Produto ");
                    stringBuilder2.Append("and afectastk='E-'");
                    stringBuilder2.Append(stringBuilder.ToString());
                    sqlCommand2.CommandText = stringBuilder2.ToString();
                    sqlDataReader = sqlCommand2.ExecuteReader();
                    if (sqlDataReader.Read())
                    {
                        num2 -= drdouble(sqlDataReader["Quant"]);
                        num3 -= drdouble(sqlDataReader["Qxp"]);
                        num4 -= drdouble(sqlDataReader["Desco"]);
                        num5 -= drdouble(sqlDataReader["Desp"]);
                        num6 -= drdouble(sqlDataReader["MCalculoFacturaDesconto"]);
                    }
                    sqlDataReader.Close();
                    if (Afecta == "E-")
                    {
                        num2 -= Quantidade;
                        num3 -= Quantidade * PrecoCusto;
                    }
                    if (num2 != 0.0)
                    {
                        result = num3 / num2;
                        result -= num4 / num2;
                        result += num5 / num2;
                        result -= num6 / num2;
                    }
                }

                else
                {
                    double num7 = 0;
                    double num8 = 0.0;
                    double num9 = 0.0;
                    double num10 = 0.0;
                    // Formula 2 keeps a running stock (num9) and average (num10). S+ lowers and S-
                    // raises the stock without touching the average; an E+ adds its quantity and
                    // its net value, and an E- removes them. Example: an average of 10 on 5 units,
                    // then an E+ of 5 units worth 60, gives (10 × 5 + 60) / 10 = 11. When the
                    // stock reaches 0, the average is reset to 0.
                    if (intFormula == 2)
                    {
                        num7 = 0.0;
                        num8 = 0.0;
                        num9 = 0.0;
                        num10 = 0.0;
                        StringBuilder stringBuilder2 = new StringBuilder();
                        stringBuilder2.Append("Select AfectaSTK, QuantNormal, ValorIliq, TotalDesconto, ValDespesa, ");
                        stringBuilder2.Append("MCalculoFacturaDesconto=isnull(CalculoFacturaDesconto,0) ");
                        stringBuilder2.Append("from MovProduto With (NoLock) where Codigo=@Produto ");
                        stringBuilder2.Append("and AfectaSTK<>'NA' ");
                        stringBuilder2.Append(stringBuilder);
                        stringBuilder2.Append("order by Data,NumRegisto");
                        sqlCommand2.CommandText = stringBuilder2.ToString();
                        SqlDataReader sqlDataReader = sqlCommand2.ExecuteReader();
                        while (sqlDataReader.Read())
                        {
                            if (sqlDataReader["AfectaStk"].ToString() == "S+")
                            {
                                num9 -= drdouble(sqlDataReader["QuantNormal"]);
                            }
                            else if (sqlDataReader["AfectaStk"].ToString() == "S-")
                            {
                                num9 += drdouble(sqlDataReader["QuantNormal"]);
                            }
                            else if (sqlDataReader["AfectaStk"].ToString() == "E+")
                            {
                                num7 = num10 * num9;
                                num9 += drdouble(sqlDataReader["QuantNormal"]);
                                num8 = drdouble(sqlDataReader["ValorIliq"]) - drdouble(sqlDataReader["TotalDesconto"]) + drdouble(sqlDataReader["ValDespesa"]) - drdouble(sqlDataReader["MCalculoFacturaDesconto"]);
                                num10 = 0.0;
                                if (num9 != 0.0)
                                {
                                    num10 = (num7 + num8) / num9;
                                }
                            }
                            else if (sqlDataReader["AfectaStk"].ToString() == "E-")
                            {
                                num7 = num10 * num9;
                                num9 -= drdouble(sqlDataReader["QuantNormal"]);
                                num8 = (drdouble(sqlDataReader["ValorIliq"]) - drdouble(sqlDataReader["TotalDesconto"]) + drdouble(sqlDataReader["ValDespesa"]) - drdouble(sqlDataReader["MCalculoFacturaDesconto"])) * -1.0;
                                num10 = 0.0;
                                if (num9 != 0.0)
                                {
                                    num10 = (num7 + num8) / num9;
                                }
                            }
                        }
                        sqlDataReader.Close();
                        sqlDataReader.Dispose();
                        // The unsaved movement is replayed last with the same rule, valued at
                        // Quantidade × PrecoCusto.
                        if (Afecta == "E+")
                        {
                            num7 = num10 * num9;
                            num9 += Quantidade;
                            num8 = Quantidade * PrecoCusto;
                            num10 = 0.0;
                            if (num9 != 0.0)
                            {
                                num10 = (num7 + num8) / num9;
                            }
                        }
                        if (Afecta == "E-")
                        {
                            num7 = num10 * num9;
                            num9 -= Quantidade;
                            num8 = Quantidade * PrecoCusto * -1.0;
                            num10 = 0.0;
                            if (num9 != 0.0)
                            {
                                num10 = (num7 + num8) / num9;
                            }
                        }
                        result = num10;
                    }
                    else if (intFormula == 3)
                    {
                        num7 = 0.0;
                        num8 = 0.0;
                        num9 = 0.0;
                        double num12 = 0.0;
                        num10 = 0.0;
                        StringBuilder stringBuilder2 = new StringBuilder();
                        stringBuilder2.Append("Select AfectaSTK,QuantNormal,ValorIliq,TotalDesconto,ValDespesa,");
                        stringBuilder2.Append("MCalculoFacturaDesconto=isnull(CalculoFacturaDesconto,0) ");
                        stringBuilder2.Append("from MovProduto With (NoLock) where Codigo=@Produto ");
                        stringBuilder2.Append("and AfectaSTK<>'NA' ");
                        stringBuilder2.Append(stringBuilder);
                        stringBuilder2.Append("order by Data,NumRegisto");
                        sqlCommand2.CommandText = stringBuilder2.ToString();
                        SqlDataReader sqlDataReader = sqlCommand2.ExecuteReader();
                        while (sqlDataReader.Read())
                        {
                            // S+ and S- move both counts. The clamped stock is forced to 0 when
                            // it, or the unclamped count, falls to 0 or below.
                            if (sqlDataReader["AfectaStk"].ToString() == "S+")
                            {
                                num9 -= drdouble(sqlDataReader["QuantNormal"]);
                                num12 -= drdouble(sqlDataReader["QuantNormal"]);
                                if (num9 < 0.0)
                                {
                                    num9 = 0.0;
                                }
                                if (num12 <= 0.0)
                                {
                                    num9 = 0.0;
                                }
                            }
                            else if (sqlDataReader["AfectaStk"].ToString() == "S-")
                            {
                                num9 += drdouble(sqlDataReader["QuantNormal"]);
                                num12 += drdouble(sqlDataReader["QuantNormal"]);
                                if (num9 < 0.0)
                                {
                                    num9 = 0.0;
                                }
                                if (num12 <= 0.0)
                                {
                                    num9 = 0.0;
                                }
                            }
                            else if (sqlDataReader["AfectaStk"].ToString() == "E+")
                            {
                                // When the unclamped count is already 0 or below before an entry,
                                // the earlier stock is reset to 0. An entry after a stock-out
                                // therefore sets the average from its own value alone: 4 units
                                // worth 48 give 12, whatever the earlier average was.
                                if (num12 <= 0.0)
                                {
                                    num9 = 0.0;
                                }
                                num12 += drdouble(sqlDataReader["QuantNormal"]);
                                num7 = num10 * num9;
                                num9 += drdouble(sqlDataReader["QuantNormal"]);
                                num8 = drdouble(sqlDataReader["ValorIliq"]) - drdouble(sqlDataReader["TotalDesconto"]) + drdouble(sqlDataReader["ValDespesa"]) - drdouble(sqlDataReader["MCalculoFacturaDesconto"]);
                                if (num9 < 0.0)
                                {
                                    num9 = 0.0;
                                }
                                num10 = 0.0;
                                if (num9 != 0.0)
                                {
                                    num10 = (num7 + num8) / num9;
                                }
                            }
                            else if (sqlDataReader["AfectaStk"].ToString() == "E-")
                            {
                                if (num12 <= 0.0)
                                {
                                    num9 = 0.0;
                                }
                                num12 -= drdouble(sqlDataReader["QuantNormal"]);
                                num7 = num10 * num9;
                                num9 -= drdouble(sqlDataReader["QuantNormal"]);
                                num8 = (drdouble(sqlDataReader["ValorIliq"]) - drdouble(sqlDataReader["TotalDesconto"]) + drdouble(sqlDataReader["ValDespesa"]) - drdouble(sqlDataReader["MCalculoFacturaDesconto"])) * -1.0;
                                if (num9 < 0.0)
                                {
                                    num9 = 0.0;
                                }
                                num10 = 0.0;
                                if (num9 != 0.0)
                                {
                                    num10 = (num7 + num8) / num9;
                                }
                            }
                        }
                        sqlDataReader.Close();
                        if (Afecta == "E+")
                        {
                            if (num12 <= 0.0)
                            {
                                num9 = 0.0;
                            }
                            num7 = num10 * num9;
                            num9 += Quantidade;
                            // A zero Quantidade makes the unsaved movement a pure value
                            // adjustment: ValorIliq is added to (E+) or taken from (E-) the stock
                            // value without changing the quantity.
                            if (Quantidade != 0.0)
                            {
                                num8 = Quantidade * PrecoCusto;
                            }
                            else
                            {
                                num8 = ValorIliq;
                            }
                            num10 = 0.0;
                            if (num9 != 0.0)
                            {
                                num10 = (num7 + num8) / num9;
                            }
                        }
                        if (Afecta == "E-")
                        {
                            num7 = num10 * num9;
                            num9 -= Quantidade;
                            if (Quantidade != 0.0)
                            {
                                num8 = Quantidade * PrecoCusto * -1.0;
                            }
                            else
                            {
                                num8 = ValorIliq * -1.0;
                            }
                            num10 = 0.0;
                            if (num9 != 0.0)
                            {
                                num10 = (num7 + num8) / num9;
                            }
                        }
                        result = num10;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Checks a nine-character number with a mod-11 check digit. The first eight digits are
        /// weighted 9 down to 2, and the remainder r of the sum divided by 11 gives a check digit
        /// of 0 when r is 0 or 1, and 11 - r otherwise; that digit must equal the ninth character.
        /// Example: '123456789' sums to 156, remainder 2, check digit 9, so true. Non-digits count
        /// as 0 through drint, and any length other than 9 is false.
        /// </summary>
        public static bool ValidaContribuinte(string contrib)
        {
            bool result = false;
            int num = 0;
            int num2 = 0;
            int num3 = 0;
            if (contrib.Length != 9)
            {
                return false;
            }
            for (int i = 1; i <= 8; i++)
            {
                num += drint(contrib.Substring(i - 1, 1)) * (9 - i + 1);
            }
            num3 = num - num / 11 * 11;
            if (num3 <= 1)
            {
                num2 = 0;
            }
            else
            {
                num2 = 11 - num3;
            }
            result = contrib.Substring(8, 1).Equals(num2.ToString());
            return result;
        }

        /// <summary>
        /// Returns false when the company's ParamGeral.PaisEmpresa, upper-cased, is in
        /// ListaPaisesIgnoraFS, and the callers then skip their simplified-invoice checks;
        /// otherwise true. A missing row makes ExecuteScalar return null and ToString throw, and
        /// that exception is rethrown.
        /// </summary>
        public static bool CheckPaisEmpresa(SqlConnection conn)
        {
            bool result = true;
            string text = "";
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = conn;
            sqlCommand.CommandText = "Select PaisEmpresa from ParamGeral";
            try
            {
                text = sqlCommand.ExecuteScalar().ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            if (MainMod.ListaPaisesIgnoraFS.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Contains(text.ToUpper()))
            {
                result = false;
            }
            sqlCommand.Dispose();
            return result;
        }

        /// <summary>
        /// True only when ParamGeral.FS_AplicaLimites is 1; NULL, a missing row and any other value
        /// give false.
        /// </summary>
        public static bool UsaLimitesFS(SqlConnection conn)
        {
            bool flag = true;
            int num = 0;
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = conn;
            sqlCommand.CommandText = "Select FS_AplicaLimites from ParamGeral";
            try
            {
                num = drint(sqlCommand.ExecuteScalar());
            }
            catch (Exception ex)
            {
                throw ex;
            }
            sqlCommand.Dispose();
            if (num == 1)
            {
                flag = true;
            }
            else
            {
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Returns whether ParamGeral.Retalhista is 1 and passes back the two simplified-invoice
        /// limits. With no row, both limits are 0 and the result is false.
        /// </summary>
        public static bool CheckRetalhista(SqlConnection conn, ref double LimBens, ref double LimBensServicos)
        {
            bool flag = true;
            int num = 0;
            LimBens = 0.0;
            LimBensServicos = 0.0;
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = conn;
            sqlCommand.CommandText = "Select Retalhista, FS_LimiteBens, FS_LimiteBensServicos  from ParamGeral";
            try
            {
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    LimBens = drdouble(sqlDataReader["FS_LimiteBens"]);
                    LimBensServicos = drdouble(sqlDataReader["FS_LimiteBensServicos"]);
                    num = drint(sqlDataReader["Retalhista"]);
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            sqlCommand.Dispose();
            if (num == 1)
            {
                flag = true;
            }
            else
            {
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Checks that a CL or FC movement type may be used in the given year. A blank
        /// classification fails without a message. Before the fixed year threshold 'FS' types fail,
        /// and from it 'VD', 'TD' and 'TV' types fail, each with a Portuguese message. Other
        /// modules pass, and everything passes when the company country is ignored. Database errors
        /// return false with outMsg set to 'ex_' plus the message, not the 'exp_' prefix used by
        /// the lookup methods.
        /// </summary>
        public static bool ValidaTipoClassifica(SqlConnection connRead, string Tipo, string Ano, ref string outMsg)
        {
            bool result = true;
            try
            {
                if (!CheckPaisEmpresa(connRead))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                outMsg = string.Format("ex_{0}", ex.Message);
                return false;
            }
            string strModulo = "";
            string strClassifica = "";
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = connRead;
            sqlCommand.CommandText = "Select Modulo, TipoMovClassifica from TabTipoMov With (NoLock) Where Codigo=@Codigo";
            sqlCommand.Parameters.Add("@Codigo", SqlDbType.VarChar, 3).Value = Tipo;
            try
            {
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    strModulo = sqlDataReader["Modulo"].ToString();
                    strClassifica = sqlDataReader["TipoMovClassifica"].ToString();
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
            catch (Exception ex)
            {
                outMsg = string.Format("ex_{0}", ex.Message);
                return false;
            }
            sqlCommand.Dispose();
            // A blank classification sets false but does not return, so the year checks below can
            // still add a message. From the threshold year on, it ends as false with outMsg
            // unchanged.
            if ((strModulo.Equals("CL") || strModulo.Equals("FC")) && strClassifica.Equals(""))
            {
                result = false;
            }
            if (!strModulo.Equals("CL") && !strModulo.Equals("FC"))
            {
                return result;
            }
            // Ano goes through drint, so a blank or non-numeric year counts as 0 and falls before
            // the threshold.
            if (drint(Ano) < 2013 && strClassifica.Equals("FS"))
            {
                result = false;
                outMsg = "Validação dos Tipos de Movimento\r\nOs tipos de movimento classificados como fatura simplificada só podem ser movimentados a partir de 1 de Janeiro de 2013.\r\nAté lá continue a utilizar Vendas a Dinheiro / Pronto!";
                return result;
            }
            if (drint(Ano) >= 2013 && (strClassifica.Equals("VD") || strClassifica.Equals("TD") || strClassifica.Equals("TV")))
            {
                outMsg = "Validação dos Tipos de Movimento\r\nOs documentos classificados como Vendas a Dinheiro, Talões de Venda e Talões de Devolução só podem ser movimentados até 31 de Dezembro de 2012\r\nSubstitua os Documentos por Faturas Simplificadas / Notas de Crédito";
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns true when the document type needs the customer's taxable-person status: limits
        /// are enabled, the company country is not ignored, the type is a CL or FC type classified
        /// 'FS', and the company is retail. IsFaturaSimplificada is set for any FS type of those
        /// modules, even when the retail check then makes the result false. Errors from the three
        /// setting checks propagate; an error reading the type gives false.
        /// </summary>
        public static bool VerSePedeSujeitoPassivo(SqlConnection conn, string Tipo, ref bool IsFaturaSimplificada)
        {
            if (!UsaLimitesFS(conn))
            {
                return false;
            }
            if (!CheckPaisEmpresa(conn))
            {
                return false;
            }
            string strModulo = "";
            string strClassifica = "";
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = conn;
            sqlCommand.CommandText = "Select Modulo, TipoMovClassifica from TabTipoMov With (NoLock) Where Codigo=@Codigo";
            sqlCommand.Parameters.Add("@Codigo", SqlDbType.VarChar, 3).Value = Tipo;
            try
            {
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    strModulo = sqlDataReader["Modulo"].ToString();
                    strClassifica = sqlDataReader["TipoMovClassifica"].ToString();
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
            catch (Exception)
            {
                return false;
            }
            sqlCommand.Dispose();
            double curLimite = 0.0;
            bool result = false;
            if (strModulo.Equals("FC") || strModulo.Equals("CL"))
            {
                if (strClassifica.Equals("FS"))
                {
                    IsFaturaSimplificada = true;
                    result = true;
                }
            }
            // Both limits are written into the same variable and then discarded; only the retail
            // flag is used.
            if (!CheckRetalhista(conn, ref curLimite, ref curLimite))
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Checks a document total against the simplified-invoice limits in ParamGeral. It returns
        /// true when the company country is ignored or limits are off, and false without a message
        /// when the customer is missing. Non-retail companies use the goods-and-services limit.
        /// Retail companies need the customer's taxable-person status, and SujPassivo -1 fails.
        /// They then use the goods-and-services limit when any of the four VAT tables is a services
        /// table or the status is not 0, and the goods limit otherwise. Errors return false with
        /// 'ex_' plus the message.
        /// </summary>
        public static bool CheckLimitesFS(SqlConnection connRead, string Tipo, string Cliente, string TabIva1, string TabIva2, string TabIva3, string TabIva4, double TotalDoc, ref int SujPassivo, ref string outMsg)
        {
            bool result = true;
            if (!CheckPaisEmpresa(connRead))
            {
                return true;
            }
            try
            {
                if (!UsaLimitesFS(connRead))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                outMsg = string.Format("ex_{0}", ex.Message);
                return false;
            }
            string a = "";
            string text = "";
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = connRead;
            sqlCommand.CommandText = "Select Modulo, TipoMovClassifica from TabTipoMov With (NoLock) Where Codigo=@Codigo";
            sqlCommand.Parameters.Add("@Codigo", SqlDbType.VarChar, 3).Value = Tipo;
            try
            {
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    a = sqlDataReader["Modulo"].ToString();
                    text = sqlDataReader["TipoMovClassifica"].ToString();
                }
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
            catch (Exception ex)
            {
                outMsg = string.Format("ex_{0}", ex.Message);
                return false;
            }
            sqlCommand.Dispose();
            string text2 = "";
            SqlCommand sqlCommand2 = new SqlCommand();
            sqlCommand2.Connection = connRead;
            sqlCommand2.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Cliente;
            sqlCommand2.CommandText = "Select Descricao, Diversos, SujeitoPassivo from Clientes Where Codigo=@Codigo";
            try
            {
                SqlDataReader sqlDataReader = sqlCommand2.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    text2 = sqlDataReader["Descricao"].ToString();
                    // SujPassivo is taken from the customer only for a named customer (Diversos 0)
                    // with a status of 0 or more. Otherwise the caller's value stands, so a caller
                    // passing -1 keeps it.
                    if (drint(sqlDataReader["Diversos"]) == 0 && drint(sqlDataReader["SujeitoPassivo"]) >= 0)
                    {
                        SujPassivo = drint(sqlDataReader["SujeitoPassivo"]);
                    }
                    sqlDataReader.Close();
                    sqlDataReader.Dispose();
                }
                else
                {
                    sqlDataReader.Close();
                    sqlDataReader.Dispose();
                    sqlCommand2.Dispose();
                    return false;
                }
            }
            catch (Exception ex)
            {
                outMsg = string.Format("ex_{0}", ex.Message);
                return false;
            }
            double curLimBens = 0.0;
            double curLimBensServicos = 0.0;
            bool bRetalhista = false;
            try
            {
                bRetalhista = CheckRetalhista(connRead, ref curLimBens, ref curLimBensServicos);
            }
            catch (Exception ex)
            {
                outMsg = string.Format("ex_{0}", ex.Message);
                return false;
            }
            // Example: with FS_LimiteBensServicos at 100, a non-retail company passes a total of
            // 100 and fails 100.01, getting a message that quotes the limit through FDNum.
            if (!bRetalhista)
            {
                if (TotalDoc <= curLimBensServicos)
                {
                    result = true;
                }
                else
                {
                    result = false;
                    outMsg = string.Format("O Limite máximo para emissão de faturas simplificadas é de {0}!\r\nNeste caso, altere os movimentos para Faturas para poder encerrar o documento.\r\nO documento terá que ser encerrado no computador que tem a Verba em Execução!", FDNum(curLimBensServicos, 2));
                }
                return result;
            }
            // The status check only applies to retail companies; the message for -1 says the
            // customer's taxable-person status was not given.
            if (SujPassivo == -1)
            {
                outMsg = "Não indicou se o cliente é sujeito passivo!";

                return false;
            }
            // The UNION returns a row only for those given codes that are services tables. One row
            // is enough, and blank or unknown codes add nothing.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("Select TabIva.IvaServicos from TabIva With (NoLock) Where Codigo=@TabIva1 and IvaServicos=1");
            stringBuilder.AppendLine("Union");
            stringBuilder.AppendLine("Select TabIva.IvaServicos from TabIva With (NoLock) Where Codigo=@TabIva2 and IvaServicos=1");
            stringBuilder.AppendLine("Union");
            stringBuilder.AppendLine("Select TabIva.IvaServicos from TabIva With (NoLock) Where Codigo=@TabIva3 and IvaServicos=1");
            stringBuilder.AppendLine("Union");
            stringBuilder.AppendLine("Select TabIva.IvaServicos from TabIva With (NoLock) Where Codigo=@TabIva4 and IvaServicos=1");
            SqlCommand sqlCommand3 = new SqlCommand();
            sqlCommand3.Connection = connRead;
            sqlCommand3.CommandText = stringBuilder.ToString();
            sqlCommand3.Parameters.Add("@TabIva1", SqlDbType.VarChar, 2).Value = TabIva1;
            sqlCommand3.Parameters.Add("@TabIva2", SqlDbType.VarChar, 2).Value = TabIva2;
            sqlCommand3.Parameters.Add("@TabIva3", SqlDbType.VarChar, 2).Value = TabIva3;
            sqlCommand3.Parameters.Add("@TabIva4", SqlDbType.VarChar, 2).Value = TabIva4;
            bool bTemServicos = false;
            try
            {
                SqlDataReader sqlDataReader = sqlCommand3.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    bTemServicos = true;
                }
                sqlDataReader.Close();
            }
            catch (Exception ex)
            {
                outMsg = string.Format("ex_{0}", ex.Message);
                return false;
            }
            if (bTemServicos)
            {
                if (TotalDoc <= curLimBensServicos)
                {
                    result = true;
                }
                else
                {
                    outMsg = string.Format("O Limite máximo para a Emissão de Faturas Simplificadas com Bens / Serviços é de {0}\r\nNeste caso, altere os movimentos para Faturas para poder encerrar o documento.\r\nO documento terá que ser encerrado no computador que tem a Verba em Execução!", FDNum(curLimBensServicos, 2));
                    result = false;
                }
            }
            else if (SujPassivo == 0)
            {
                // SujPassivo 0 with no services table gets the goods limit; any other status falls
                // through to the goods-and-services limit below.
                if (TotalDoc <= curLimBens)
                {
                    result = true;
                }
                else
                {
                    outMsg = string.Format("O Limite máximo para a Emissão de Faturas Simplificadas de Bens a Sujeitos não passivos é de {0}!\r\nNeste caso, altere os movimentos para Faturas para poder encerrar o documento.\r\nO documento terá que ser encerrado no computador que tem a Verba em Execução!", FDNum(curLimBens, 2));
                    result = false;
                }
            }
            else if (TotalDoc <= curLimBensServicos)
            {
                result = true;
            }
            else
            {
                outMsg = string.Format("O Limite máximo para a Emissão de Faturas Simplificadas é de {0}!\r\nNeste caso, altere os movimentos para Faturas para poder encerrar o documento.\r\nO documento terá que ser encerrado no computador que tem a Verba em Execução!", FDNum(curLimBensServicos, 2));
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Adds one hash-field description and derives RecordField when none is given. It takes the
        /// text after the first ' as' (in any case), or else the text after the first '.', or else
        /// the whole expression, and then trims it. Examples: 'MovProduto.Tipo as TipoPro' gives
        /// 'TipoPro', and 'MovCliente.Data' gives 'Data'.
        /// </summary>
        private static void AppendCampoToArray(List<udtHashField> aCampos, string SelectField, bool FormatValue, string FormatDate, bool CampoLinhas, string NomeCampo, string RecordField)
        {
            udtHashField udtHashField = new udtHashField();
            udtHashField.SelectField = SelectField;
            udtHashField.FormatValue = FormatValue;
            udtHashField.FormatDate = FormatDate;
            if (RecordField.Trim().Length == 0)
            {
                if (SelectField.ToLower().Contains(" as"))
                {
                    udtHashField.RecordField = SelectField.Substring(SelectField.ToLower().IndexOf(" as") + 3);
                }
                else if (udtHashField.SelectField.ToLower().Contains("."))
                {
                    udtHashField.RecordField = SelectField.Substring(SelectField.ToLower().IndexOf(".") + 1);
                }
                else
                {
                    udtHashField.RecordField = SelectField;
                }
            }
            else
            {
                udtHashField.RecordField = RecordField;
            }
            udtHashField.RecordField = udtHashField.RecordField.Trim();
            udtHashField.CampoLinhas = CampoLinhas;
            udtHashField.NomeCampo = NomeCampo;
            aCampos.Add(udtHashField);
        }

        private static string BuildSQL(List<udtHashField> aCampos, string TabelaBase, string Modulo, int TipoGuia, string Order)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < aCampos.Count; i++)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(", ");
                }
                stringBuilder.Append(aCampos[i].SelectField);
            }
            StringBuilder stringBuilder2 = new StringBuilder();
            stringBuilder2.AppendFormat("Select {0}.Estado, {1}\r\n", TabelaBase, stringBuilder.ToString());
            stringBuilder2.AppendFormat("From {0} With (NoLock)\r\n", TabelaBase);
            stringBuilder2.AppendFormat("Left Outer Join DadosTransporte With (NoLock) on DadosTransporte.Tipo = {0}.Tipo and DadosTransporte.Numero = {0}.Numero and DadosTransporte.Ano = {0}.Ano\r\n", TabelaBase);
            if (Modulo.Equals("FC") || Modulo.Equals("FF"))
            {
                if (TipoGuia == 0)
                {
                    stringBuilder2.AppendFormat("Inner Join MovProduto on MovProduto.Tipo = {0}.Tipo and MovProduto.Numero = {0}.Numero and MovProduto.Ano={0}.Ano\r\n", TabelaBase);
                }
                else
                {
                    stringBuilder2.AppendFormat("Left Outer Join  HistoricoGuias on HistoricoGuias.Tipo = {0}.Tipo and HistoricoGuias.Numero = {0}.Numero and HistoricoGuias.Ano={0}.Ano\r\n", TabelaBase);
                }
            }
            else if (Modulo.Equals("EC"))
            {
                stringBuilder2.AppendFormat("Inner Join MovEncLin on MovEncLin.Tipo = {0}.Tipo and MovEncLin.Numero = {0}.Numero and MovEncLin.Ano={0}.Ano\r\n", TabelaBase);
            }
            stringBuilder2.AppendFormat("Where {0}.Tipo=@Tipo and {0}.Numero=@Numero and {0}.Ano=@Ano\r\n", TabelaBase);
            stringBuilder2.Append(Order);
            return stringBuilder2.ToString();
        }

        /// <summary>
        /// Treats null, DBNull, an Image of zero width and height, and a byte array of at most one
        /// byte as empty. Any other value, including an image with only one zero dimension, counts
        /// as present.
        /// </summary>
        public static bool ImagemVazia(object imagem)
        {
            bool result = false;
            if (imagem == null)
            {
                result = true;
            }
            else if (imagem is Image)
            {
                Image image = (Image)imagem;
                if (image == null || (image.Width == 0 && image.Height == 0))
                {
                    result = true;
                }
            }
            else if (imagem is byte[])
            {
                byte[] array = (byte[])imagem;
                if (array.GetLength(0) <= 1 || array == null)
                {
                    result = true;
                }
            }
            else if (imagem is DBNull)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Stores an image as uncompressed BMP bytes, whatever its source format, by copying it
        /// into a Bitmap and saving that; null gives DBNull.
        /// </summary>
        public static object ImageToDB(Image img)
        {
            if (img == null)
            {
                return DBNull.Value;
            }
            Bitmap bitmap = new Bitmap(img);
            MemoryStream memoryStream = new MemoryStream();
            bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);
            bitmap.Dispose();
            if (ImagemVazia(img))
            {
                return DBNull.Value;
            }
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Turns a database byte array into an Image. DBNull gives null, and any other non-array
        /// value throws InvalidCastException. The MemoryStream is left open because GDI+ requires a
        /// stream passed to Image.FromStream to stay open for the image's lifetime.
        /// </summary>
        public static Image DBToImage(object imagefield)
        {
            if (imagefield is DBNull)
            {
                return null;
            }
            byte[] buffer = (byte[])imagefield;
            MemoryStream stream = new MemoryStream(buffer);
            return Image.FromStream(stream);
        }

        /// <summary>
        /// Scales the image to fit and centres it on a canvas of exactly maxWidth × maxHeight.
        /// </summary>
        public static Image ScaleImage(Image image, int maxWidth, int maxHeight)
        {
            return ScaleImage(image, maxWidth, maxHeight, true);
        }

        /// <summary>
        /// Scales by the smaller of the two ratios, so the aspect ratio is kept and the image fits
        /// both limits; small images are enlarged. Example: 400 × 200 into 100 × 100 uses 0.25 and
        /// gives 100 × 50. With uniform, the result is drawn centred on a new transparent maxWidth
        /// × maxHeight bitmap, here at y = 50 - 25 = 25. The halves are integer divisions, so odd
        /// sizes shift by up to half a pixel.
        /// </summary>
        public static Image ScaleImage(Image image, int maxWidth, int maxHeight, bool uniform)
        {
            double num = maxWidth / (double)image.Width;
            double num2 = maxHeight / (double)image.Height;
            double num3 = System.Math.Min(num, num2);
            int num4 = (int)(image.Width * num3);
            int num5 = (int)(image.Height * num3);
            Image image2 = new Bitmap(num4, num5);
            Graphics graphics = Graphics.FromImage(image2);
            graphics.DrawImage(image, 0, 0, num4, num5);
            graphics.Dispose();
            if (uniform)
            {
                Bitmap bitmap = new Bitmap(maxWidth, maxHeight);
                Graphics graphics2 = Graphics.FromImage(bitmap);
                graphics2.DrawImage(image2, new PointF((float)(maxWidth / 2) - (float)(image2.Width / 2), (float)(maxHeight / 2) - (float)(image2.Height / 2)));
                graphics2.Dispose();
                image2.Dispose();
                image2 = bitmap;
            }
            return image2;
        }

        /// <summary>
        /// Returns a new grayscale copy and leaves the source untouched. In a GDI+ ColorMatrix each
        /// row is an input channel, so every output red, green and blue is 0.3 R + 0.59 G + 0.11 B,
        /// and alpha passes through.
        /// </summary>
        public static Image GrayscaleImage(Image inImg)
        {
            Bitmap bitmap = new Bitmap(inImg);
            Bitmap bitmap2 = new Bitmap(bitmap.Width, bitmap.Height);
            Graphics graphics = Graphics.FromImage(bitmap2);
            float[][] newColorMatrix = new float[][]
			{
				new float[] { 0.3f, 0.3f, 0.3f, 0f, 0f },
				new float[] { 0.59f, 0.59f, 0.59f, 0f, 0f },
				new float[] { 0.11f, 0.11f, 0.11f, 0f, 0f },
				new float[] { 0f, 0f, 0f, 1f, 0f },
				new float[] { 0f, 0f, 0f, 0f, 1f }
			};
            System.Drawing.Imaging.ColorMatrix newColorMatrix2 = new System.Drawing.Imaging.ColorMatrix(newColorMatrix);
            System.Drawing.Imaging.ImageAttributes imageAttributes = new System.Drawing.Imaging.ImageAttributes();
            imageAttributes.SetColorMatrix(newColorMatrix2);
            graphics.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, imageAttributes);
            graphics.Dispose();
            imageAttributes.Dispose();
            bitmap.Dispose();
            return bitmap2;
        }

        /// <summary>
        /// Returns a new copy in which contrast scales each colour channel and brightness - 1 is
        /// added as an offset through the matrix's last row. Values of 1 and 1 leave colours
        /// unchanged. Brightness 1.2 adds 0.2 of full intensity, about 51 of 255, and contrast 1.5
        /// multiplies each channel by 1.5, with results clamped by GDI+.
        /// </summary>
        public static Image ImageBrightAndContrast(Image inImg, float brightness, float contrast)
        {
            float num = brightness - 1f;
            Bitmap bitmap = new Bitmap(inImg);
            Bitmap bitmap2 = new Bitmap(bitmap.Width, bitmap.Height);
            Graphics graphics = Graphics.FromImage(bitmap2);
            float[][] newColorMatrix = new float[][]
			{
				new float[] { contrast, 0f, 0f, 0f, 0f },
				new float[] { 0f, contrast, 0f, 0f, 0f },
				new float[] { 0f, 0f, contrast, 0f, 0f },
				new float[] { 0f, 0f, 0f, 1f, 0f },
				new float[] { num, num, num, 0f, 1f }
			};
            System.Drawing.Imaging.ColorMatrix newColorMatrix2 = new System.Drawing.Imaging.ColorMatrix(newColorMatrix);
            System.Drawing.Imaging.ImageAttributes imageAttributes = new System.Drawing.Imaging.ImageAttributes();
            imageAttributes.SetColorMatrix(newColorMatrix2);
            graphics.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, imageAttributes);
            graphics.Dispose();
            return bitmap2;
        }

        /// <summary>
        /// Draws a rounded button of the given size with the caption word-wrapped and centred. The
        /// font is rebuilt in pixel units, so its size means pixels on the bitmap. Lines are 1.1
        /// times the height of 'A'. Lines that do not fit the height are dropped from the bottom,
        /// and the remaining block is centred vertically.
        /// </summary>
        public static Image DrawButton(int Width, int Height, Font font, string Caption, Color backColor, Color OutsideColor, Color TextColor)
        {
            List<string> list = new List<string>();
            Bitmap bitmap = new Bitmap(Width, Height);
            Graphics graphics = Graphics.FromImage(bitmap);
            graphics.PageUnit = GraphicsUnit.Pixel;
            font = new Font(font.FontFamily, font.Size, font.Style, GraphicsUnit.Pixel);
            int num = 1;
            int num2 = 1;
            int num3 = 15;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Border and fill use a rectangle one pixel smaller than the bitmap, so the right and
            // bottom edges stay inside it; 15 is passed as the corner argument of the
            // rounded-rectangle extension methods.
            graphics.DrawRoundedRectangle(new Pen(OutsideColor), 0, 0, bitmap.Width - num, bitmap.Height - num2, num3);
            graphics.FillRoundedRectangle(new SolidBrush(backColor), new Rectangle(0, 0, bitmap.Width - num, bitmap.Height - num2), num3);
            SizeF sizeF = graphics.MeasureString("A", font);
            float num4 = sizeF.Height * 1.1f;
            int num5 = (int)num4;
            int num6 = (int)((float)Width - (float)num * 1.5f);
            string text = "";
            // Characters are added until the line would exceed the width less 1.5 pixels. The line
            // is then cut at its last space, and the loop index is moved back so the characters
            // after the space start the next line. Example: 'Hello wor' overflowing on 'l' becomes
            // 'Hello', and 'w' starts the next line, so the space is dropped. A line with no space
            // breaks mid-word, and the overflowing character starts the next line.
            for (int i = 0; i < Caption.Length; i++)
            {
                string text2 = Caption.Substring(i, 1);
                if (graphics.MeasureString(text + text2, font).Width > (float)num6)
                {
                    int num7 = 0;
                    for (int j = text.Length - 1; j >= 0; j--)
                    {
                        num7++;
                        if (text.Substring(j, 1) == " ")
                        {
                            num7 = text.Length;
                            text = text.Substring(0, j);
                            num7 -= text.Length;
                            i = i - num7 + 1;
                            text2 = Caption.Substring(i, 1);
                            break;
                        }
                    }
                    list.Add(text);
                    text = text2;
                }
                else
                {
                    text += text2;
                }
            }
            if (text.Length != 0)
            {
                list.Add(text);
            }
            // Example: 5 lines of 20 pixels on a button 60 pixels high (59 usable) keep 59 / 20 =
            // 2 lines.
            int num8 = list.Count;
            if (num8 * num5 > bitmap.Height - num2)
            {
                num8 = (bitmap.Height - num2) / num5;
            }
            // The block starts half its height above the middle: 2 lines of 20 on a 60-pixel
            // bitmap start at 30 - 20 = 10.
            float num9 = (float)(bitmap.Height / 2 - num5 * num8 / 2);
            for (int i = 0; i < num8; i++)
            {
                sizeF = graphics.MeasureString(list[i], font);
                float x = (float)(bitmap.Width / 2) - sizeF.Width / 2f;
                graphics.DrawString(list[i], font, new SolidBrush(TextColor), new PointF(x, num9));
                num9 += (float)num5;
            }
            graphics.Dispose();
            return bitmap;
        }

        /// <summary>
        /// Writes a caption band across the bottom of the image itself and returns the same
        /// instance. The text is cut to what fits the image width, with no wrapping. The band is
        /// 1.05 times the height of 'A' and filled with the background colour, and the text is
        /// drawn centred as a filled path. The path is built with style 0, regular, whatever
        /// ft.Style is. Images with an indexed pixel format make Graphics.FromImage throw.
        /// </summary>
        public static Image AddTextToImage(Image srcImage, string TextToAdd, Color backGroundColor, Color textColor, Font ft)
        {
            Graphics graphics = Graphics.FromImage(srcImage);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.PageUnit = GraphicsUnit.Pixel;
            ft = new Font(ft.FontFamily, ft.Size, ft.Style, GraphicsUnit.Pixel);
            string text = "";
            float num = (float)srcImage.Width * 1f;
            for (int i = 0; i < TextToAdd.Length; i++)
            {
                string text2 = TextToAdd.Substring(i, 1);
                if (graphics.MeasureString(text + text2, ft).Width > num)
                {
                    break;
                }
                text += text2;
            }
            SizeF sizeF = graphics.MeasureString("A", ft);
            float num2 = sizeF.Height * 1.05f;
            // The band runs the full width and sits flush with the bottom edge; its height is
            // truncated to whole pixels.
            Rectangle layoutRectangle = new Rectangle(0, (int)((float)srcImage.Height - num2), srcImage.Width, (int)num2);
            Brush brush = new SolidBrush(backGroundColor);
            graphics.FillRectangle(brush, layoutRectangle);
            SizeF sizeF2 = graphics.MeasureString(text, ft);
            float num3 = (float)(layoutRectangle.Top + layoutRectangle.Height / 2) - sizeF2.Height / 2f;
            float x = (float)(layoutRectangle.Width / 2) - sizeF2.Width / 2f;
            System.Drawing.Drawing2D.GraphicsPath graphicsPath = new System.Drawing.Drawing2D.GraphicsPath();
            graphicsPath.AddString(text, ft.FontFamily, 0, ft.Size, new PointF(x, num3), StringFormat.GenericDefault);
            graphics.FillPath(new SolidBrush(textColor), graphicsPath);
            graphics.Dispose();
            return srcImage;
        }
    }
}
