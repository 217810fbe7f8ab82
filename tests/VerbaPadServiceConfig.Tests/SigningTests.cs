/*
 * Tests MainMod's document signing against a seeded database. GeraHash signs a movement and
 * returns a control flag and a certification note. GeraHashJalridor builds a record of a stored
 * movement and writes it to Hash_Jalridor. Assina_Nova signs text with a supplied RSA key.
 * Signatures are checked with RSA over SHA-1 of the Windows-1252 bytes, using a public key rebuilt
 * from CVerbaPadLic's encrypted modulus and exponent.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EncDec;
using Xunit;
using static VerbaPadServiceConfig.Tests.Database;

namespace VerbaPadServiceConfig.Tests
{
    // Document signing: GeraHash, GeraHashJalridor and Assina_Nova.
    public class SigningTests
    {
        /// <summary>
        /// Passed to GeraHash and used here to decrypt the key parts. GeraHash throws when given
        /// any other key.
        /// </summary>
        private const string Keyp = "VerbaPad-Assinatura-AT";

        // Checks a signature with the public part of CVerbaPadLic's key.
        private static bool Verifies(string text, string signature)
        {
            // Decrypts the modulus and exponent with Keyp to build a public-only key, then checks
            // the signature over the same Windows-1252 bytes the signer used.
            clsEncripta encripta = new clsEncriptaClass();
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(encripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.modulus, 475869)),
                Exponent = Convert.FromBase64String(encripta.Desencripta(TipoEnc.TE_Hexa, Keyp, CVerbaPadLic.exponent, 475869))
            });
            return rsa.VerifyData(Encoding.GetEncoding("Windows-1252").GetBytes(text), "SHA1", Convert.FromBase64String(signature));
        }

        private class Signed
        {
            public string Hash, Nota;
            public int Control;
        }

        /// <summary>
        /// Fixes the remaining GeraHash arguments so that each test varies only type, number, date,
        /// total and entity. The document time is 09:15:30 on the given date.
        /// </summary>
        private static Signed GeraHash(SqlConnection conn, string keyp, string tipo, string numero, string data, double total, string entidade)
        {
            Signed s = new Signed();
            MainMod.GeraHash(conn, null, keyp, tipo, numero, data, data + " 09:15:30", total, 5, entidade, "123", "A", out s.Hash, out s.Control, out s.Nota);
            return s;
        }

        /// <summary>
        /// Seeds four movement types: FS1 and FF1 require hash control in the client and supplier
        /// modules, FT2 is marked as a copy of an original, and VD1 has neither.
        /// </summary>
        private static SqlConnection Seeded()
        {
            SqlConnection conn = Open();
            Execute(conn, "insert into TabTipoMov (Codigo, Modulo, TipoMovClassifica, ControloHash, CopiaDocumentoOriginal) values ('FS1', 'FC', 'FS', 1, 0), ('FF1', 'FF', 'FT', 1, 0), ('FT2', 'FC', 'FT', 0, 1), ('VD1', 'FC', 'VD', 0, 0)");
            return conn;
        }

        [Fact]
        public void GeraHash_SignsTheDocument_AndWritesTheCertificationNote()
        {
            using (SqlConnection conn = Seeded())
            {
                Signed s = GeraHash(conn, Keyp, "FS1", "00000001", "2026-03-10", 95.5, "C");
                Assert.Equal(1, s.Control);
                // The signed text is date;date-time;type year/number;total;previous hash. The
                // total signed is 100.50, the 95.5 plus the 5 passed after it, and the previous
                // hash is empty for the first document. The note starts with the signature's
                // characters at positions 0, 10, 20 and 30.
                Assert.True(Verifies("2026-03-10;2026-03-10T09:15:30;FS1 2026/00000001;100.50;", s.Hash));
                Assert.Equal(string.Format("{0}{1}{2}{3}-Processado por Programa Certificado nº 1458/AT", s.Hash[0], s.Hash[10], s.Hash[20], s.Hash[30]), s.Nota);
            }
        }

        [Fact]
        public void GeraHash_ChainsEachDocumentToThePreviousHashOfItsTypeAndYear()
        {
            using (SqlConnection conn = Seeded())
            {
                Execute(conn, "insert into MovCliente (Tipo, Numero, Ano, Data, Hash) values ('FS1', '00000001', '2026', '2026-03-10', 'HASH-C'), ('FS1', '00000009', '2025', '2025-12-30', 'HASH-2025')");
                Execute(conn, "insert into MovFornece (Tipo, Numero, Ano, Data, Hash) values ('FF1', '00000001', '2026', '2026-03-10', 'HASH-F')");
                // Entity C chains to MovCliente and F to MovFornece. Only the same type and year
                // count, so the 2025 FS1 hash is ignored. 15 plus 5 is signed as 20.00.
                Assert.True(Verifies("2026-03-11;2026-03-11T09:15:30;FS1 2026/00000002;20.00;HASH-C", GeraHash(conn, Keyp, "FS1", "00000002", "2026-03-11", 15, "C").Hash));
                Assert.True(Verifies("2026-03-11;2026-03-11T09:15:30;FF1 2026/00000002;20.00;HASH-F", GeraHash(conn, Keyp, "FF1", "00000002", "2026-03-11", 15, "F").Hash));
            }
        }

        [Fact]
        public void GeraHash_NamesTheOriginalOfACopy_SignsNothingWithoutHashControl_AndRefusesWhatItCannotSign()
        {
            using (SqlConnection conn = Seeded())
            {
                // FT2 has no hash control but still returns control 1. Its note names the original
                // from the FT classification and the "A" and "123" arguments.
                Signed copy = GeraHash(conn, Keyp, "FT2", "00000001", "2026-03-10", 10, "C");
                Assert.Equal(1, copy.Control);
                Assert.EndsWith("-Processado por Programa Certificado nº 1458/AT Cópia do documento original-FT MA/123", copy.Nota);
                Signed none = GeraHash(conn, Keyp, "VD1", "00000001", "2026-03-10", 10, "C");
                Assert.Equal(new object[] { "", 0, "Processado por Programa Certificado nº. 1458/AT - Verb@" }, new object[] { none.Hash, none.Control, none.Nota });
                Assert.Equal("Tipo de Movimento Não Encontrado!", Assert.Throws<Exception>(() => GeraHash(conn, Keyp, "XX", "00000001", "2026-03-10", 10, "C")).Message);
                Assert.ThrowsAny<Exception>(() => GeraHash(conn, "outra chave", "FS1", "00000001", "2026-03-10", 10, "C"));
                // Once FS1 holds a later number and date, signing an earlier one is refused with
                // the message below.
                Execute(conn, "insert into MovCliente (Tipo, Numero, Ano, Data) values ('FS1', '00000005', '2026', '2026-03-20')");
                Assert.Equal("Existem movimentos com número ou data superior para o tipo de movimento FS1", Assert.Throws<Exception>(() => GeraHash(conn, Keyp, "FS1", "00000001", "2026-03-10", 10, "C")).Message);
            }
        }

        [Fact]
        public void GeraHashJalridor_BeforeTheNewVersion_SignsTheDocumentsFields_AndKeepsTheSignature()
        {
            using (SqlConnection conn = Seeded())
            {
                Execute(conn, "insert into MovCliente (Tipo, Numero, Ano, Data, Codigo, VersaoApp, TotalDoc) values ('FS1', '00000001', '2026', '2026-03-10', 'C1', '000100000100', 123.45)");
                string hash = MainMod.GeraHashJalridor(conn, null, Keyp, "FS1", "00000001", "2026", true, "000100000100");
                // Before the newer version, the fields are joined by semicolons: type, number,
                // date, year and code, then 13 empty fields, the version, 4 empty fields, 27 zeros
                // and the total.
                string fields = "FS1;00000001;2026-03-10;2026;C1;" + new string(';', 13) + "000100000100;" + new string(';', 4) + string.Concat(Enumerable.Repeat("0;", 27)) + "123.45;";
                Assert.True(Verifies(fields, hash));
                Assert.Equal(hash, new SqlCommand("select Hash_Jalridor from MovCliente", conn).ExecuteScalar());
            }
        }

        [Fact]
        public void GeraHashJalridor_FromTheNewVersion_GathersTheDocumentTransportAndLines_Encrypted()
        {
            using (SqlConnection conn = Seeded())
            {
                Execute(conn, "insert into MovCliente (Tipo, Numero, Ano, Data, Codigo, Descricao, TotalDoc, DataSys) values ('FS1', '00000001', '2026', '2026-03-10', 'C1', 'Café Central §1', 24.6, '2026-03-10 09:15:30')");
                Execute(conn, "insert into DadosTransporte (Tipo, Numero, Ano, Carga_Localidade) values ('FS1', '00000001', '2026', 'Lisboa')");
                Execute(conn, "insert into MovProduto (CliFor, Tipo, Numero, Ano, Codigo, QuantNormal, Preco) values ('C', 'FS1', '00000001', '2026', 'P1', 2, 10), ('C', 'FS1', '00000001', '2026', 'P2', 1, 4.6)");
                string hash = MainMod.GeraHashJalridor(conn, null, Keyp, "FS1", "00000001", "2026", true, "000100000211");
                // From this version, the result is an encrypted record instead of a signature.
                // Each field is bracketed and joined by §, and a § inside a value is kept as is.
                // The movement's lines follow the header and transport fields, each starting with
                // CliFor, type, number and year and holding product code, quantity and price.
                string fields = new clsEncriptaClass().Desencripta(TipoEnc.TE_Hexa, "ENCRYPTION_KEY_PLACEHOLDER", hash, 475869);
                Assert.StartsWith("[FS1]§[00000001]§[2026-03-10]§[2026]§[C1]§[Café Central §1]§", fields);
                Assert.Contains("§[24.6]§", fields);
                Assert.Contains("§[2026-03-10T09:15:30]§", fields);
                Assert.Contains("§[Lisboa]§", fields);
                Assert.Contains("§[2]§§", fields);
                Assert.Matches("§§\\[C\\]§\\[FS1\\]§\\[00000001\\]§\\[2026\\]§\\[\\]§\\[\\]§\\[P1\\]§\\[\\]§\\[\\]§\\[2\\]§\\[10\\].*§\\[C\\]§\\[FS1\\].*§\\[P2\\]§\\[\\]§\\[\\]§\\[1\\]§\\[4.6\\]", fields);
                Assert.Equal(hash, new SqlCommand("select Hash_Jalridor from MovCliente", conn).ExecuteScalar());
            }
        }

        [Fact]
        public void Assina_Nova_SignsWithTheGivenKey_AndRefusesAMalformedOne()
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);
            RSAParameters k = rsa.ExportParameters(true);
            Func<byte[], string> b64 = Convert.ToBase64String;
            // Signs with the given Base64 key parts, so a freshly generated key verifies the
            // result. A modulus that is not Base64 raises FormatException.
            string signature = MainMod.Assina_Nova("Fatura FS1 2026/1;Café", b64(k.Modulus), b64(k.Exponent), b64(k.P), b64(k.Q), b64(k.DP), b64(k.DQ), b64(k.InverseQ), b64(k.D));
            Assert.True(rsa.VerifyData(Encoding.GetEncoding("Windows-1252").GetBytes("Fatura FS1 2026/1;Café"), "SHA1", Convert.FromBase64String(signature)));
            Assert.Throws<FormatException>(() => MainMod.Assina_Nova("x", "não é base64", b64(k.Exponent), b64(k.P), b64(k.Q), b64(k.DP), b64(k.DQ), b64(k.InverseQ), b64(k.D)));
        }
    }
}
