// Stand-in for MiniJSON: hands on to the framework's JavaScriptSerializer. An object comes back as
// Dictionary<string, object>.
using System.Web.Script.Serialization;

namespace MiniJSON
{
	public static class Json
	{
		public static string Serialize(object obj)
		{
			return new JavaScriptSerializer().Serialize(obj);
		}

		public static object Deserialize(string json)
		{
			return new JavaScriptSerializer().DeserializeObject(json);
		}
	}
}
