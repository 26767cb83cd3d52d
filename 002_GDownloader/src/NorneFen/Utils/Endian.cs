namespace NorneFen.Utils
{
    /// <summary>
    /// Byte order for DpStream. Little is the default, and only Big makes DpStream swap bytes.
    /// </summary>
    public enum Endian
    {
        Little,
        Big
    }
}
