namespace EvmeZa
{
    /// <summary>
    /// The formats of the data the write-file routes take.
    /// </summary>
    internal enum InputFileFormat
    {
        HexString = 0,
        Base64String = 1
    }
}
