using System.Collections.Generic;

namespace MaxMobileDataService
{
  /// <summary>
  /// The texts that responses carry, by key. An "ERROR.#ERRORnn" key gives the client its error code.
  /// </summary>
  public class DataModelResources
  {
    private static readonly Dictionary<string, string> resources = new Dictionary<string, string>
    {
      { "ERROR.#ERROR02", "#ERROR02" },
      { "ERROR.AuthError", "The request is not authenticated. Please log in." },
      { "ERROR.SessionTimeout", "Your session has timed out. Please log in again." },
      { "ERROR.TypeUnsupported", "This request type is not supported." },
      { "ERROR.ABList", "The list of address books could not be read." },
      { "ERROR.SingleABDeployment", "This server serves a single address book: a default workspace must be given." },
      { "ERROR.SingleABNotFound", "The default workspace was not found." },
      { "ERROR.WindowsLoginFail", Message.ERROR_WINDOWS_CREDENTIALS_INVALID },
    };

    public static string GetDataResponse(Session userSession, string key)
    {
      string text;
      return resources.TryGetValue(key, out text) ? text : key;
    }
  }
}
