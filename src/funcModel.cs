namespace EvmeZa
{
    /// <summary>
    /// The model of the function pages: the function the page calls.
    /// </summary>
    public class funcModel
    {
        public string func { get; set; }
    }
}
