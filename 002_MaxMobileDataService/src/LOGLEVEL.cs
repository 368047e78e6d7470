namespace MaxMobileDataService
{
  /// <summary>
  /// Ordered from least to most verbose.
  /// </summary>
  public enum LOGLEVEL
  {
    NONE,
    STARTSTOP,
    AUTHENTICATE,
    REQUESTNAMES,
    REQUESTS,
    ALL
  };
}
