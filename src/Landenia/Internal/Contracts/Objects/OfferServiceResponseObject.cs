using System.Collections.Generic;

namespace Landenia.Internal.Contracts.Objects
{
    /// <summary>
    /// What an Offer Service internal API call returned.
    /// </summary>
    public class OfferServiceResponseObject
    {
        // The response body as text.
        public string RawServiceResponse { get; set; }

        // The strings of the body's Errors array.
        public List<string> Errors { get; set; }
    }
}
