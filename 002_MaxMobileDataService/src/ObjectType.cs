namespace MaxMobileDataService
{
  /// <summary>
  /// Kinds of parsed value nodes.
  /// </summary>
  public enum ObjectType
  {
    ARRAY,
    NAMEVALUE,
    STRING,
    NULL
  }
}
