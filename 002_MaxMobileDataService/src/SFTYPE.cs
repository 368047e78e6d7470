namespace MaxMobileDataService
{
  /// <summary>
  /// Kinds of search field values.
  /// </summary>
  public enum SFTYPE
  {
    DATE,
    DATE_FUTURE,
    NUMBER,
    STRING,
    KEY,
    USER,
    SECURITY,
    SYSUDF
  }
}
