/*
 * Holds a user profile as public string fields with a key string per field, plus a lookup by id in
 * the controller's user list and a display-name builder.
 */
using UnityEngine;

public class UserEntity : IConnectEntity
{
    public const string FIRSTNAME_TAG = "firstName";
    public const string LASTNAME_TAG = "lastName";
    public const string EMAIL_TAG = "email";
    public const string TITLE_TAG = "title";
    public const string LINKEDINID_TAG = "linkedinId";
    public const string SKYPEID_TAG = "skypeId";
    public const string THUMBNAIL_TAG = "thumbnail";
    public const string CREATEDON_TAG = "createdOn";
    public const string MODIFIEDON_TAG = "modifiedOn";
    public const string COMPANY_TAG = "company";
    public const string ROLE_TAG = "role";
    public const string STATUS_TAG = "status";
    public const string GROUPNAME_TAG = "name";
    public string firstName, lastName, email, title, linkedinID, skypeID, thumbURL, company, role, status;
    public string createdOndate, modifiedOndate;

    /// <summary>
    /// Linear scan of the controller's usersList; the first entry with an equal id wins, no match
    /// returns null, and an entry with a null id throws.
    /// </summary>
    public static UserEntity GetUserById(string userId)
    {
        foreach (UserEntity entry in BrimetoConnectController.Instance().usersList)
        {
            if (entry.id.Equals(userId))
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// Nulls become empty strings, but the space is always kept: a first name with a null last name
    /// gives "first ", both null gives " ", and a null entity gives "".
    /// </summary>
    public static string GetDisplayableName(UserEntity userEntity)
    {
        if (userEntity != null)
        {
            return string.Format("{0} {1}", (userEntity.firstName == null ? string.Empty : userEntity.firstName), (userEntity.lastName == null ? string.Empty : userEntity.lastName));
        }
        return string.Empty;
    }
}
