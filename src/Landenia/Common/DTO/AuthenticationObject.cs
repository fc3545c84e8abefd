namespace Landenia.Common.DTO
{
    /// <summary>
    /// The credentials an API user calls the Offer Service with.
    /// </summary>
    public class AuthenticationObject
    {
        public string ApiUser { get; set; }
        public string SharedSecret { get; set; }
    }
}
