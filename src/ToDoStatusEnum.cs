/// <summary>
/// State of a task. ToDoEntity.SortByStatus orders by this declaration order.
/// </summary>
public enum ToDoStatusEnum
{
    kNew,
    kInProgress,
    kClosed,
    kResolved,
    kBlocked
}
