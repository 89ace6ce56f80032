/*
 * Request to create a customization: logo content and extension, both empty by default, plus its
 * settings.
 */
using Common.Client.Models;

namespace CentralizedAPI.Requests
{
    public class CreateCustomizationRequest
    {
        public string LogoContent { get; set; } = string.Empty;
        public string LogoExtension { get; set; } = string.Empty;
        public CustomizationInfo CustomizationInfo { get; set; }
    }
}
