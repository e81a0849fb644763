/*
 * Sends JSON requests to the TS PIoT service and deserializes a successful response into the
 * caller's type. Each call builds its own handler and PluginHttpClientHelper and blocks until the
 * result arrives. It writes the headers, body and response to the TS PIoT API log and short
 * summaries to the plugin log. A failed codes/check response is stored through
 * TsPiotResponseStorageService before an exception is thrown, and cancellations surface as
 * TimeoutException. Certificate checks are relaxed for loopback targets.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Get.Front.SoldaFen.ApiClients.Helpers;
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models;
using Get.Front.SoldaFen.Services.InternalServices.Models.Enums;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient
{
	/// <summary>
	/// These calls block the caller until the whole response has been read.
	/// </summary>
	public class TsPiotApiClient : IDisposable
	{
		public CodeCheckResponseWrapper CheckCodes( CodeCheckRequest codeCheck )
		{
			return ApiRequest<CodeCheckResponseWrapper>( "codes/check", HttpMethod.Post, PluginMode.TsPiot, codeCheck );
		}

		public KKTInfo GetInfo()
		{
			// Posts without a body, so no Content is set on the request.
			return ApiRequest<KKTInfo>( "info", HttpMethod.Post, PluginMode.TsPiot );
		}
		
		private T ApiRequest<T>( string url, HttpMethod method, PluginMode pluginMode, object content = null, string token = null, string baseUrl = null )
		{
			try
			{
				HttpResponseMessage response = null;
				// A new handler and client are built for each call, and nothing is shared between
				// calls.
				var handler = CreateHttpClientHandler( pluginMode, baseUrl );
				using ( var client = new PluginHttpClientHelper( pluginMode, token, baseUrl, handler ) )
				{
					PluginContext.Log.Info(
						$"TsPiotApiClient | Выполняется API запрос {method.Method.ToUpper()} ({url})" );

					SoldaFenPlugin.TsPiotApiLogInstance.Log(
						$"----- {method.Method.ToUpper()} REQUEST [{url}] -----", LogStatus.Info );
					SoldaFenPlugin.TsPiotApiLogInstance.Log( "----- HEADERS -----", LogStatus.Info );
					// Only the first value of each default header is logged.
					foreach ( var header in client.DefaultRequestHeaders )
						SoldaFenPlugin.TsPiotApiLogInstance.Log( $"{header.Key}: {header.Value.First()}", LogStatus.Info );

					using ( var message = new HttpRequestMessage( method, url ) )
					{
						if ( content != null )
						{
							var contentString = JsonConvert.SerializeObject( content );

							SoldaFenPlugin.TsPiotApiLogInstance.Log( "----- BODY -----", LogStatus.Info );
							SoldaFenPlugin.TsPiotApiLogInstance.Log( contentString, LogStatus.Info );

							var body = new StringContent( contentString, Encoding.UTF8, "application/json" );
							message.Content = body;
						}

						// .Result blocks the caller, and a task failure arrives wrapped in
						// AggregateException. That is why the timeout filter below also checks
						// InnerException.
						response = client.SendAsync( message, HttpCompletionOption.ResponseContentRead ).Result;

						var responseString = response.Content.ReadAsStringAsync().Result;

						SoldaFenPlugin.TsPiotApiLogInstance.Log(
							$"----- RESPONSE [{response.StatusCode}] -----", LogStatus.Info );
						SoldaFenPlugin.TsPiotApiLogInstance.Log( responseString ?? "", LogStatus.Info );

						PluginContext.Log.Info( "TsPiotApiClient" +
							$" | Результат выполнения запроса {method.Method.ToUpper()} " +
							$"({url}) - {response.ReasonPhrase} / Status: {(int) response.StatusCode}" );

						// Only a success status is deserialized. A body that does not fit T raises
						// a Newtonsoft exception, which the last catch logs and rethrows.
						if ( response.IsSuccessStatusCode )
							return JsonConvert.DeserializeObject<T>( responseString );

						// The entry is stored while client and response are still open inside the
						// using blocks. A failure on any other URL only throws.
						if ( url.Contains( "codes/check" ) )
							SoldaFenPlugin.TsPiotResponseStorageService.Add(
								new ValidateCacheResponse( client, response ) );

						// This exception reaches the general catch below, which logs its message
						// and rethrows it.
						throw new Exception( "TsPiotApiClient" +
							$" | Ошибка выполнения запроса {method.Method.ToUpper()} " +
							$"{url} - {response.ReasonPhrase} / Status: {response.StatusCode}" );
					}
				}
			}
			catch ( WebException exception )
			{
				// When a response exists, the log shows its status; without one, it shows the
				// failure status, message and stack trace.
				if ( exception.Response is HttpWebResponse webResponse )
				{
					PluginContext.Log.Error( "TsPiotApiClient" + " | Ошибка выполнения запроса " +
						$"{method.Method.ToUpper()} ({url}) - {webResponse.StatusDescription}" +
						$" / Status: {(int) webResponse.StatusCode}" );
				}
				else
				{
					PluginContext.Log.Error( "TsPiotApiClient" + " | Ошибка выполнения запроса " +
						$"{method.Method.ToUpper()} ({url}) - {exception.Status} (нет HTTP-ответа). " +
						$"Message: {exception.Message}.\n" + $"Stack: \n {exception.StackTrace}" );
				}

				throw;
			}
			catch ( Exception ex ) when ( ex is TaskCanceledException || ex.InnerException is TaskCanceledException )
			{
				// The figure appears only in the message, and 1800 is used when KKTInfo is null.
				var timeout = SoldaFenPlugin.KKTInfo?.Timeout ?? 1800;
				var timeoutMessage = $"TsPiotApiClient | Таймаут запроса ({url}). " +
					$"ТС ПИоТ не ответил за {timeout} мс. Проверьте доступность ТС ПИоТ, ЛМ ЧЗ и подключение к ГИС МТ.";

				PluginContext.Log.Error( timeoutMessage );
				throw new TimeoutException( timeoutMessage, ex );
			}
			catch ( Exception exception )
			{
				PluginContext.Log.Error( exception.Message );
				throw;
			}
		}

		/// <summary>
		/// There is nothing to release here, because each request disposes its own client.
		/// </summary>
		public void Dispose()
		{
		}

		private static HttpMessageHandler CreateHttpClientHandler( PluginMode pluginMode, string baseUrl )
		{
			// Any other mode gets null instead of a custom handler.
			if ( pluginMode != PluginMode.TsPiot )
				return null;

			return new HttpClientHandler
			{
				ServerCertificateCustomValidationCallback = ( message, certificate, chain, sslPolicyErrors ) =>
				{
					// A loopback target is accepted whatever its certificate. Any other target
					// must validate with no policy errors.
					if ( ShouldSkipCertificateValidation( message?.RequestUri, baseUrl ) )
						return true;

					return sslPolicyErrors == SslPolicyErrors.None;
				}
			};
		}

		private static bool ShouldSkipCertificateValidation( Uri requestUri, string baseUrl )
		{
			if ( requestUri?.IsLoopback == true )
				return true;

			// With no baseUrl, the default localhost base is loopback, so a null baseUrl returns
			// true even for a remote request URI. A non-loopback baseUrl returns false for a
			// remote request.
			var effectiveBaseUrl = string.IsNullOrWhiteSpace( baseUrl )
				? "https://localhost:51401/api/v1/"
				: baseUrl;

			return Uri.TryCreate( effectiveBaseUrl, UriKind.Absolute, out var uri ) && uri.IsLoopback;
		}
	}
}
