/*
 * Holds a JSON body that adds a computer GUID, a client id and a nested event to the inherited
 * Status and Error fields.
 */
using Newtonsoft.Json;

namespace Common.Client.Messages
{
	public class ComputerEventPostMessage : JsonPostResponse
	{
		[JsonProperty("ComputerGuid")]
		public string ComputerGuid { get; set; }

		[JsonProperty("ClientId")]
		public string ClientId { get; set; }

		[JsonProperty("Message")]
		public ComputerEventMessage Message { get; set; }
	}
}
