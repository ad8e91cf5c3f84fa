/*
 * HttpClient helpers that send GET or JSON POST requests with extra headers per call, and read a
 * JSON response body with Json.NET.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;

namespace Elvetor.DisplayReader.WebAPI
{
	internal static class Extensions
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(Extensions));

		/// <summary>
		/// Headers go on the request message rather than the client, so they apply to this call
		/// only; an HttpRequestException is rethrown with a message about the service URL and the
		/// original as inner exception.
		/// </summary>
		public static async Task<HttpResponseMessage> GetAsync(this HttpClient client, string requestUri, Dictionary<string, string> headerValues)
		{
			try
			{
				// The request message is disposed only after SendAsync completes, because the
				// await is inside the using.
				using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, requestUri))
				{
					foreach (var headerValue in headerValues)
						requestMessage.Headers.Add(headerValue.Key, headerValue.Value);

					return await client.SendAsync(requestMessage);
				}
			}
			catch (HttpRequestException ex)
			{
				throw new HttpRequestException("Web service call failed. Check configured web service URL is available.", ex);
			}
		}

		public static async Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient client, string requestUri, T value, Dictionary<string, string> headerValues)
		{
			try
			{
				using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri))
				{
					foreach (var headerValue in headerValues)
						requestMessage.Headers.Add(headerValue.Key, headerValue.Value);

					// The body is the value serialised by Json.NET as UTF-8 with media type
					// application/json.
					requestMessage.Content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
					return await client.SendAsync(requestMessage);
				}
			}
			catch (HttpRequestException ex)
			{
				throw new HttpRequestException("Web service call failed. Check configured web service URL is available.", ex);
			}
		}

		public static async Task<T> ReadAsAsync<T>(this HttpContent content)
		{
			return JsonConvert.DeserializeObject<T>(await content.ReadAsStringAsync());
		}
	}
}
