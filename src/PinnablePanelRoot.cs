/*
 * Declares the singleton object under which pinnable panels are parented and searched.
 */
using UnityEngine;

public class PinnablePanelRoot : UnitySingleton<PinnablePanelRoot>
{
}
