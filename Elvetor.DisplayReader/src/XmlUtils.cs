/*
 * Reads and writes objects as XML files with XmlSerializer, logging failures instead of throwing.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using log4net;

namespace Elvetor.DisplayReader
{
	internal class XmlUtils
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(XmlUtils));

		public static T TryReadXmlFile<T>(string path)
			where T : class
		{
			try
			{
				// A missing file, unreadable content or a deserialisation error all give null.
				if (!File.Exists(path))
					return default(T);

				using (var fileReader = new FileStream(path, FileMode.Open))
				{
					var serializer = new XmlSerializer(typeof(T));
					return serializer.Deserialize(fileReader) as T;
				}
			}
			catch (Exception ex)
			{
				log.Error("Failed to read xml file", ex);
				return default(T);
			}
		}

		public static void TryWriteXmlFile<T>(string path, T obj)
			where T : class
		{
			try
			{
				// An existing file is deleted first and then written anew; errors are logged and
				// not rethrown.
				if (File.Exists(path))
					File.Delete(path);

				using (var fileWriter = new FileStream(path, FileMode.Create))
				{
					var serializer = new XmlSerializer(typeof(T));
					serializer.Serialize(fileWriter, obj);
				}
			}
			catch (Exception ex)
			{
				log.Error("Failed to write xml file", ex);
			}
		}
	}
}
