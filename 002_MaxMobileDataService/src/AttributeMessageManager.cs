namespace MaxMobileDataService
{
  public class AttributeMessageStringCollection
  {
    /// <summary>
    /// DUMPEDFORTRANSLATION: messages are being dumped for translation and keep their line breaks escaped.
    /// </summary>
    public enum LocalizationMode { NONE, DUMPEDFORTRANSLATION }
  }

  /// <summary>
  /// Holds the localization mode of the service's messages.
  /// </summary>
  public class AttributeMessageManager
  {
    private static readonly AttributeMessageManager m_instance = new AttributeMessageManager();

    public AttributeMessageStringCollection.LocalizationMode localizationMode = AttributeMessageStringCollection.LocalizationMode.NONE;

    public static AttributeMessageManager instance
    {
      get { return m_instance; }
    }
  }
}
