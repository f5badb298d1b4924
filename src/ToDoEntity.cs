/*
 * Models a to-do item as public fields, with a key string for each field, and collects the helpers
 * the rest of the program uses around it. Dates stay as strings and are parsed only when
 * TCHDateFormatter formats them or a comparer sorts them; a parse failure becomes null output or a
 * last-place sort position. Status and priority convert to and from upper-case words, and unknown
 * words fall back to kNew and kLow. The other members look items up in the controller's current
 * list, decide edit rights from assignees and creator, split modified attachments by type, and
 * hand out comparers for List.Sort.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class ToDoEntity : IConnectEntity
{
    /// <summary>
    /// Key strings for the fields below; they are not read by any method in this class.
    /// </summary>
    public const string LABEL_TAG = "label";
    public const string DESCRIPTION_TAG = "description";
    public const string DUEDATE_TAG = "dueDate";
    public const string STATUS_TAG = "status";
    public const string PRIORITY_TAG = "priority";
    public const string PROJID_TAG = "projectId";
    public const string CREATEDON_TAG = "createdOn";
    public const string CREATEDBY_TAG = "createdBy";
    public const string MODIFIEDON_TAG = "modifiedOn";
    public const string MODIFIEDBY_TAG = "modifiedBy";
    public const string ASSIGNEES_TAG = "assignees";
    public const string ASSIGNEE_TYPE_TAG = "type";

    /// <summary>
    /// The dates are raw strings; a null or unparseable dueDate sorts last under SortByDueDate.
    /// </summary>
    public string label, description, dueDate;
    public ToDoStatusEnum todoStatus;
    public ToDoPriorityEnum priority;
    public UserEntity createdByUser, modifiedByUser;
    public string createdOndate, modifiedOndate;
    public string projectID;
    /// <summary>
    /// Untyped list; CurrentUserHasEditAccess casts every element to UserEntity, so any other
    /// element type throws InvalidCastException there.
    /// </summary>
    public ArrayList assignees;

    /// <summary>
    /// Only modifiedAttachmentsList is read by the attachment filters below; no method in this
    /// class reads attachmentsList.
    /// </summary>
    public List<AttachmentEntity> attachmentsList;
    public List<AttachmentEntity> modifiedAttachmentsList;

    /// <summary>
    /// Selects one of the four patterns in TCHDateFormatter.
    /// </summary>
    public enum DateFormatType
    {
        kToDoListScreen,
        kToDoDetailsScreen,
        kToDoDueDate,
        kIso8601String,
    }

    /// <summary>
    /// Maps each DateFormatType to one fixed pattern; the ISO pattern has no zone specifier, so
    /// "+0000" is appended as literal text and no conversion to UTC happens anywhere here.
    /// </summary>
    public static class TCHDateFormatter
    {
        //04 Aug 2018, 2:31 PM
        private static string ToDoListCellFormatter = "dd MMM yyyy, h:mm tt";
        //Aug 04, 2018, 2:31 PM
        private static string ToDoDetailsDateFormatter = "MMM dd, yyyy, h:mm tt";
        //Aug 04, 2018 
        private static string ToDoDueDateFormatter = "MMM dd, yyyy";
        //2018-05-25T04:36:40
        private static string ToDoISO8601StringFormatter = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Parses with Convert.ToDateTime under the current culture, then formats; a string
        /// carrying an offset or Z is turned into local time first. A null string parses to
        /// DateTime.MinValue rather than failing. Unparseable text throws FormatException, which is
        /// logged, and null is returned. Example: "2018-05-25T04:36:40" with the default
        /// kToDoListScreen gives "25 May 2018, 4:36 AM" under an English culture. This overload
        /// defaults to the list-screen format, while the DateTime overload defaults to ISO.
        /// </summary>
        public static string GetDateString(string dateAsUTCstring, DateFormatType type=DateFormatType.kToDoListScreen)
        {
            string returnValue = null;
            try
            {
                switch (type)
                {
                    case DateFormatType.kToDoListScreen:
                        returnValue = Convert.ToDateTime(dateAsUTCstring).ToString(ToDoListCellFormatter);
                        break;
                    case DateFormatType.kToDoDetailsScreen:
                        returnValue = Convert.ToDateTime(dateAsUTCstring).ToString(ToDoDetailsDateFormatter);
                        break;
                    case DateFormatType.kToDoDueDate:
                        returnValue = Convert.ToDateTime(dateAsUTCstring).ToString(ToDoDueDateFormatter);
                        break;
                    case DateFormatType.kIso8601String:
                        // Example: "2018-05-25T04:36:40" becomes "2018-05-25T04:36:40+0000"; the T
                        // in the pattern is not a specifier and is copied as is.
                        returnValue = Convert.ToDateTime(dateAsUTCstring).ToString(ToDoISO8601StringFormatter) + "+0000";
                        break;
                }
            }
            catch(Exception ex)
            {
                // Returning null here means callers must handle a missing string, not an
                // exception.
                Debug.Log(ex);
                returnValue = null;
            }
            return returnValue;
        }

        /// <summary>
        /// Formats the value as given, whatever its DateTimeKind; an enum value matching no case
        /// leaves the result null.
        /// </summary>
        public static string GetDateString(DateTime dateAsUTC, DateFormatType type = DateFormatType.kIso8601String)
        {
            string returnValue = null;
            try
            {
                switch (type)
                {
                    case DateFormatType.kToDoListScreen:
                        returnValue = dateAsUTC.ToString(ToDoListCellFormatter);
                        break;
                    case DateFormatType.kToDoDetailsScreen:
                        returnValue = dateAsUTC.ToString(ToDoDetailsDateFormatter);
                        break;
                    case DateFormatType.kToDoDueDate:
                        returnValue = dateAsUTC.ToString(ToDoDueDateFormatter);
                        break;
                    case DateFormatType.kIso8601String:
                        returnValue = dateAsUTC.ToString(ToDoISO8601StringFormatter) + "+0000";
                        break;
                }
            }
            catch (Exception ex)
            {
                Debug.Log(ex);
                returnValue = null;
            }
            return returnValue;
        }
    };

    /// <summary>
    /// Produces the words GetToDoStatus accepts, so kInProgress round-trips through "IN_PROGRESS";
    /// any other enum value gives "".
    /// </summary>
    public static string GetStatusString(ToDoStatusEnum status)
    {
        switch (status)
        {
            case ToDoStatusEnum.kNew:
                return "NEW";
            case ToDoStatusEnum.kInProgress:
                return "IN_PROGRESS";
            case ToDoStatusEnum.kClosed:
                return "CLOSED";
            case ToDoStatusEnum.kResolved:
                return "RESOLVED";
            case ToDoStatusEnum.kBlocked:
                return "BLOCKED";
            default:
                return "";
        }
    }

    public static string GetPriorityString(ToDoPriorityEnum priority)
    {
        switch (priority)
        {
            case ToDoPriorityEnum.kLow:
                return "LOW";
            case ToDoPriorityEnum.kNormal:
                return "NORMAL";
            case ToDoPriorityEnum.kHigh:
                return "HIGH";
            case ToDoPriorityEnum.kCritical:
                return "CRITICAL";
            default:
                return "";
        }
    }

    /// <summary>
    /// Each test is a case-sensitive, culture-aware compare against one exact word. Null, "", "new"
    /// or any unknown word falls through to kNew, so kNew cannot be told apart from bad input.
    /// </summary>
    public static ToDoStatusEnum GetToDoStatus(string str) 
    {
        if (string.Compare(str, "NEW") == 0)
        {
            return ToDoStatusEnum.kNew;
        }
        else if (string.Compare(str, "IN_PROGRESS") == 0)
        {
            return ToDoStatusEnum.kInProgress;
        }
        else if (string.Compare(str, "CLOSED") == 0)
        {
            return ToDoStatusEnum.kClosed;
        }
        else if (string.Compare(str, "BLOCKED") == 0)
        {
            return ToDoStatusEnum.kBlocked;
        }
        else if (string.Compare(str, "RESOLVED") == 0)
        {
            return ToDoStatusEnum.kResolved;
        }
        return ToDoStatusEnum.kNew;
    } 

    /// <summary>
    /// Same scheme as GetToDoStatus: "HIGH" gives kHigh, while "high", null or anything unknown
    /// gives kLow.
    /// </summary>
    public static ToDoPriorityEnum GetPriority(string str)
    {
        if (string.Compare(str, "LOW") == 0)
        {
            return ToDoPriorityEnum.kLow;
        }
        else if (string.Compare(str, "NORMAL") == 0)
        {
            return ToDoPriorityEnum.kNormal;
        }
        else if (string.Compare(str, "HIGH") == 0)
        {
            return ToDoPriorityEnum.kHigh;
        }
        else if (string.Compare(str, "CRITICAL") == 0)
        {
            return ToDoPriorityEnum.kCritical;
        }
        return ToDoPriorityEnum.kLow;
    }

    /// <summary>
    /// Linear scan of the controller's listCurrentToDos using case-sensitive Equals; with duplicate
    /// labels the first in list order wins, no match gives null, and an entry whose label is null
    /// throws NullReferenceException.
    /// </summary>
    public static ToDoEntity GetToDoByLabel(string todoLabel)
    {
        foreach (ToDoEntity entry in BrimetoConnectController.Instance().listCurrentToDos)
        {
            if (entry.label.Equals(todoLabel))
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// Assignees are checked in list order: a matching id grants access at once, but an assignee
    /// with a null email ends the check with false before the creator test runs. Example: assignees
    /// [other user, entry with null email] gives false even when the current user created the item.
    /// With no assignees list, or no match and no null email, the creator id decides.
    /// </summary>
    public bool CurrentUserHasEditAccess()
    {
        string currentUserId = BrimetoConnectController.Instance().GetCurrentUserId();
        if (this.assignees != null)
        {
            foreach (UserEntity singleUser in this.assignees)
            {
                if (singleUser.id.Equals(currentUserId))
                {
                    return true;
                }
                else if (singleUser.email == null)
                {
                    //this is the "assignee is unspecified" case
                    return false;
                }
            }
        }
        // Reached only when the assignee loop found neither a match nor a null-email entry.
        if (this.createdByUser != null)
        {
            if (this.createdByUser.id.Equals(currentUserId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a new list on each call holding the same attachment objects whose type equals "FILE"
    /// in any case; a null modifiedAttachmentsList yields an empty list, never null.
    /// </summary>
    public List<AttachmentEntity> GetDataAttachments()
    {
        List<AttachmentEntity> dataAttachments = new List<AttachmentEntity>();
        if (this.modifiedAttachmentsList != null)
        {
            foreach (AttachmentEntity singleAttachment in this.modifiedAttachmentsList)
            {
                if (string.Compare(singleAttachment.type, "FILE", true) == 0)
                {
                    dataAttachments.Add(singleAttachment);
                }
            }
        }
        return dataAttachments;
    }

    /// <summary>
    /// Same as GetDataAttachments but keeps type "VIEW", so an attachment of any other type appears
    /// in neither list.
    /// </summary>
    public List<AttachmentEntity> GetViewAttachments()
    {
        List<AttachmentEntity> viewAttachments = new List<AttachmentEntity>();
        if (this.modifiedAttachmentsList != null)
        {
            foreach (AttachmentEntity singleAttachment in this.modifiedAttachmentsList)
            {
                if (string.Compare(singleAttachment.type, "VIEW", true) == 0)
                {
                    viewAttachments.Add(singleAttachment);
                }
            }
        }
        return viewAttachments;
    }

    /// <summary>
    /// Case-insensitive label order; string.Compare puts a null label before any text.
    /// </summary>
    private class SortByLabelAscHelper : IComparer<ToDoEntity>
    {
        int IComparer<ToDoEntity>.Compare(ToDoEntity entity1, ToDoEntity entity2)
        {
            return string.Compare(entity1.label, entity2.label, true); //true for case insensitive compare
        }
    }

    /// <summary>
    /// Swapping the arguments reverses the ascending order, so null labels end up last.
    /// </summary>
    private class SortByLabelDscHelper : IComparer<ToDoEntity>
    {
        int IComparer<ToDoEntity>.Compare(ToDoEntity entity1, ToDoEntity entity2)
        {
            return string.Compare(entity2.label, entity1.label, true); //true for case insensitive compare
        }
    }

    /// <summary>
    /// Arguments are swapped, so the larger underlying enum value sorts first.
    /// </summary>
    private class SortByPriorityHelper : IComparer<ToDoEntity>
    {
        int IComparer<ToDoEntity>.Compare(ToDoEntity entity1, ToDoEntity entity2)
        {
            return (entity2.priority.CompareTo(entity1.priority));
        }
    }

    private class SortByStatusHelper : IComparer<ToDoEntity>
    {
        int IComparer<ToDoEntity>.Compare(ToDoEntity entity1, ToDoEntity entity2)
        {
            return (entity1.todoStatus.CompareTo(entity2.todoStatus));
        }
    }

    /// <summary>
    /// Newest modified first, undated last. A null string parses to MinValue and bad text is caught
    /// as MinValue, so both count as missing, as does a real MinValue date. Example: entity1
    /// modified 2018-05-25, entity2 modified 2018-08-04 gives DateTime.Compare(Aug, May) = 1, so
    /// entity2 sorts first. Parsing happens on every comparison, so a sort reparses each string
    /// many times.
    /// </summary>
    private class SortByLastModifiedDateHelper : IComparer<ToDoEntity>
    {
        int IComparer<ToDoEntity>.Compare(ToDoEntity entity1, ToDoEntity entity2)
        {
            DateTime date1 = DateTime.MinValue;
            DateTime date2 = DateTime.MinValue;
            try
            {
                date1 = Convert.ToDateTime(entity1.modifiedOndate);
            }
            catch (FormatException)
            {
                date1 = DateTime.MinValue;
            }

            try
            {
                date2 = Convert.ToDateTime(entity2.modifiedOndate);
            }
            catch (FormatException)
            {
                date2 = DateTime.MinValue;
            }

            // Returning 1 moves entity1 after any dated entity; two missing dates tie.
            if (date1 == DateTime.MinValue) //should be at the bottom
            {
                if (date2 == DateTime.MinValue)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            if (date2 == DateTime.MinValue) //should be at the bottom
            {
                return -1;
            }
            return (DateTime.Compare(date2, date1));
        }
    }

    /// <summary>
    /// Same rules as the last-modified comparer applied to dueDate: latest due date first, missing
    /// or unparseable dates last.
    /// </summary>
    private class SortByDueDateHelper : IComparer<ToDoEntity>
    {
        int IComparer<ToDoEntity>.Compare(ToDoEntity entity1, ToDoEntity entity2)
        {
            DateTime date1 = DateTime.MinValue;
            DateTime date2 = DateTime.MinValue;
            try
            {
                date1 = Convert.ToDateTime(entity1.dueDate);
            }
            catch (FormatException)
            {
                date1 = DateTime.MinValue;
            }

            try
            {
                date2 = Convert.ToDateTime(entity2.dueDate);
            }
            catch (FormatException)
            {
                date2 = DateTime.MinValue;
            }

            if (date1 == DateTime.MinValue) //should be at the bottom
            {
                if (date2 == DateTime.MinValue)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            if (date2 == DateTime.MinValue) //should be at the bottom
            {
                return -1;
            }
            return (DateTime.Compare(date2, date1));
        }
    }

    public static IComparer<ToDoEntity> SortByLabelAsc()
    {
        return new SortByLabelAscHelper();
    }

    public static IComparer<ToDoEntity> SortByLabelDsc()
    {
        return new SortByLabelDscHelper();
    }

    public static IComparer<ToDoEntity> SortByPriority()
    {
        return new SortByPriorityHelper();
    }

    public static IComparer<ToDoEntity> SortByStatus()
    {
        return new SortByStatusHelper();
    }

    public static IComparer<ToDoEntity> SortByLastModifiedDate()
    {
        return new SortByLastModifiedDateHelper();
    }

    public static IComparer<ToDoEntity> SortByDueDate()
    {
        return new SortByDueDateHelper();
    }
}
