/// <summary>
/// Units of a published ValnoTec model. Only Unknown, the value for units not given, is named by
/// the code.
/// </summary>
public enum VALNOTEC_UNITS
{
    Unknown
}
