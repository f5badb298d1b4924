/// <summary>
/// Kind of client a user or position comes from. No value is named by the code.
/// </summary>
public enum CLIENTTYPE
{
}
