namespace MaxMobileDataService
{
  /// <summary>
  /// The first byte of every reply: NORMAL, or flags that ProcessRequest sets (1: the session has expired).
  /// </summary>
  public enum BufResponseCode
  {
    NORMAL = 0,
  }

  public enum ReplyFlags
  {
    BinaryError = 2,
  }
}
