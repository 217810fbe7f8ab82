// Stand-in for the EncDec COM library (clsEncripta), which cannot be had here.
// A keyed, reversible cipher: AES-CBC with key and IV derived from the key text and the seed;
// TE_Hexa gives the cipher text as hexadecimal. Text is read and written as UTF-8.
namespace EncDec
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    public enum TipoEnc
    {
        TE_Hexa
    }

    public interface clsEncripta
    {
        string Encripta(TipoEnc Tipo, string Chave, string Texto, int Semente);

        string Desencripta(TipoEnc Tipo, string Chave, string Texto, int Semente);
    }

    public class clsEncriptaClass : clsEncripta
    {
        public string Encripta(TipoEnc Tipo, string Chave, string Texto, int Semente)
        {
            byte[] data = Encoding.UTF8.GetBytes(Texto);
            using (ICryptoTransform t = CreateAes(Chave, Semente).CreateEncryptor())
            {
                return BitConverter.ToString(t.TransformFinalBlock(data, 0, data.Length)).Replace("-", "");
            }
        }

        public string Desencripta(TipoEnc Tipo, string Chave, string Texto, int Semente)
        {
            byte[] data = new byte[Texto.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToByte(Texto.Substring(i * 2, 2), 16);
            }
            using (ICryptoTransform t = CreateAes(Chave, Semente).CreateDecryptor())
            {
                return Encoding.UTF8.GetString(t.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static Aes CreateAes(string Chave, int Semente)
        {
            using (SHA256 sha = SHA256.Create())
            {
                Aes aes = Aes.Create();
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Format("{0}|{1}", Chave, Semente)));
                aes.IV = new byte[16];
                Array.Copy(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Format("{1}|{0}", Chave, Semente))), aes.IV, 16);
                return aes;
            }
        }
    }
}
