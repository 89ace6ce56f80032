/*
 * Holds the JSON data for one computer event; each property maps to the JSON key of the same name
 * through a Newtonsoft attribute.
 */
using Newtonsoft.Json;

namespace Common.Client.Messages
{
	public class ComputerEventMessage
	{
		[JsonProperty("Text")]
		public string Text { get; set; }

		[JsonProperty("Type")]
		public TextType Type { get; set; }

		[JsonProperty("WorkingDirectory")]
		public string WorkingDirectory { get; set; }

		[JsonProperty("OutputId")]
		public uint OutputId { get; set; }
	}
}
