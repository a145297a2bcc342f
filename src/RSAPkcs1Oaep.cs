namespace Weltano.Pki
{
    /// <summary>
    /// RSA PKCS#1 OAEP parameters: hash and MGF algorithms and the label.
    /// </summary>
    public class RSAPkcs1Oaep
    {
        public int hashAlgo;
        public int mgfAlgo;
        public byte[] label;
    }
}
