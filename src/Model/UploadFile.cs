namespace WelnoRia.Model
{
    /// <summary>
    /// Permite sibior un fichero junto con su nombre a firmar
    /// </summary>
    public class UploadFile
    {
        /// <summary>
        /// Pairs a file's bytes with the name sent in the multipart upload.
        /// </summary>
        private string fileName;
        private byte[] fileToSign;

        /// <summary>
        /// Constructor de la clase UploadFile
        /// </summary>
        /// <param name="fileName">Nombre del fichero</param>
        /// <param name="fileToSign">Fichero a firmar</param>
        public UploadFile(string fileName, byte[] fileToSign)
        {
            // Both values are stored as given, with no null check.
            FileName = fileName;
            FileToSign = fileToSign;
        }

        /// <summary>
        /// Nombre del fichero a firmar
        /// </summary>
        public string FileName { get => fileName; set => fileName = value; }
        /// <summary>
        /// Fichero a firmar
        /// </summary>
        public byte[] FileToSign { get => fileToSign; set => fileToSign = value; }
    }
}
