namespace Weltano.Pki
{
    /// <summary>
    /// One source of revocation information: its type and its encoded data.
    /// </summary>
    public class RevokedInfoSource
    {
        int type;
        byte[] data;

        internal RevokedInfoSource(int type, byte[] data)
        {
            this.type = type;
            this.data = data;
        }

        public int Type
        {
            get { return type; }
        }

        public byte[] Data
        {
            get { return data; }
        }
    }
}
