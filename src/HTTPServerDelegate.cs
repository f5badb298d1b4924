using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

/// <summary>
/// Answers the requests HTTPServer receives. Each call comes on a server thread, not the main
/// thread. The returned JSON is the reply; HTTPServer.RAW_FILE_KEY or HTTPServer.RAW_DATA64_KEY in
/// it makes the reply that file or those bytes instead.
/// </summary>
public interface HTTPServerDelegate
{
	JObject ProcessGETMessage(string path, Dictionary<string, string> queryParams, Dictionary<string, string> headers, string fromHost);

	JObject ProcessPOSTMessage(string path, Dictionary<string, string> queryParams, Dictionary<string, string> headers, Stream entityData, string fromHost);

	JObject ProcessPUTMessage(string path, Dictionary<string, string> queryParams, Dictionary<string, string> headers, Stream entityData, string fromHost);

	/// <summary>
	/// A JSON message that came over UDP; a non-null reply is sent back to the sender.
	/// </summary>
	JObject ProcessUDPMessage(JObject message, string fromHost);
}
