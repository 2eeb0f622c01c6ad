namespace Director
{
    /// <summary>The JSON body most routes return.</summary>
    public class DirectorResponse
    {
        public bool isSuccessful { get; set; }
        public string message { get; set; }
        public object data { get; set; }
    }
}
