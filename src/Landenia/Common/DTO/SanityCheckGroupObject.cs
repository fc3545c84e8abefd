namespace Landenia.Common.DTO
{
    /// <summary>
    /// One group of checks in the Offer Service's RunSanityCheck answer, filled by Json.NET.
    /// </summary>
    public class SanityCheckGroupObject
    {
        public string Name { get; set; }

        // True when the group's check failed.
        public bool Exception { get; set; }
    }
}
