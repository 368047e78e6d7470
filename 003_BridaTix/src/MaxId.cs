/// <summary>
/// Holds a client id, trimmed when non-null, and a contact number; CombinedId concatenates them, so
/// " AB12 " and 7 give "AB127", and a null id gives "7".
/// </summary>
public class MaxId
{
    private string m_sClientId;
    private int m_nContactNo;

	public MaxId(string sClientId,int nContactNo)
	{
        if (sClientId != null)
            m_sClientId = sClientId.Trim();
        m_nContactNo = nContactNo;
	}
    public string ClientId
    {
        get { return m_sClientId; }
    }

    public int ContactNo
    {
        get { return m_nContactNo; }
    }

    public string CombinedId
    {
        get { return m_sClientId + m_nContactNo.ToString(); }
    }
}
