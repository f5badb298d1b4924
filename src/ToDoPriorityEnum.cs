/// <summary>
/// Priority of a task, lowest first. ToDoEntity.SortByPriority puts the highest value first, so
/// the order matters.
/// </summary>
public enum ToDoPriorityEnum
{
    kLow,
    kNormal,
    kHigh,
    kCritical
}
