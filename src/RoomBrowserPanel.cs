/*
 * Shows the available collaboration rooms in a fixed grid of recycled panels and reacts to
 * collaboration and session status events. Start builds the grid, subscribes to the manager's two
 * status events, and then starts collaboration setup under a waiting panel. When setup finishes or
 * the sessions are refreshed, the room list is fetched and written into the grid items in order,
 * and unused items are hidden. Selecting a room item connects to that session. ClosePanel removes
 * both subscriptions, and leaving a session closes the panel.
 */
#region

using System.Collections.Generic;
using PRIROVEX.Collaboration;
using UnityEngine;
using UnityEngine.UI;

#endregion
public class RoomBrowserPanel : PanelBase {
    public static float countX = 5;
    public static float countY = 5;
    public static float xSpacing = 388;
    public static float ySpacing = 230;
    public int currentIndex = 0;
    public int totalPanels;
    public static float startX;
    public static float startY;
    public static float DelayTimer;
    private WaitingPanel waitPanel;


    private class RoomListItem
    {
        /// <summary>
        /// Grid cursor shared by every item: each constructor reads it for its own cell and then
        /// advances it, so BuildListItems must reset it to zero before building.
        /// </summary>
        public static int xpos;
        public static int ypos;
        public SessionEntity panelEntity;
        public GameObject UIPanel;


        /// <summary>
        /// The cell comes from the cursor before it advances. With countX at 5, the fifth item is
        /// placed at column 4 of row 0 and moves the cursor to column 0, row 1, so the sixth item
        /// lands at startX, startY - ySpacing.
        /// </summary>
        public RoomListItem(Transform parent, GameObject whichPanel) {
            int prevxpos = xpos;
            int prevypos = ypos;

            // Once all countY rows are filled, the item gets no panel and UIPanel stays null, as
            // it also does when whichPanel is null.
            if (ypos >= countY) {
                return;
            }

            xpos++;

            if (xpos >= countX) {
                xpos = 0;
                ypos++;
            }

            if (whichPanel != null) {
                UIPanel = Instantiate(whichPanel);
                UIPanel.transform.SetParent(parent);

                ((RectTransform) UIPanel.transform).localScale = new Vector3(1.0f, 1.0f, 1.0f);
                ((RectTransform) UIPanel.transform).localPosition = new Vector3(startX + xSpacing * prevxpos, startY - ySpacing * prevypos, 0.0f);
                UIPanel.GetComponent<RectTransform>().sizeDelta = new Vector2(401, 243);
                ((RectTransform) UIPanel.transform).localRotation = Quaternion.identity;
                // Panels start hidden; SetContent shows them.
                UIPanel.SetActive(false);
            }
        }

        public void SetContent(SessionEntity myData) {
            panelEntity = myData;
            RoomItem item = UIPanel.GetComponent<RoomItem>();
            item.gameObject.SetActive(true);
            item.SetContent(panelEntity);

            // Removing before adding keeps a single subscription when a recycled item gets new
            // content many times, so one click connects once.
            item.EventRoomSelected -= Item_EventRoomSelected;
            item.EventRoomSelected += Item_EventRoomSelected;
        }

        private void Item_EventRoomSelected(SessionEntity session) {
            if (session != null) {
                session.ConnectSession();
            }
        }

        public void Clear() {
            panelEntity = null;
            UIPanel.GetComponent<RoomItem>().gameObject.SetActive(false);
            UIPanel.GetComponent<RoomItem>().Clear();
        }
    }

    private List<SessionEntity> roomList = new List<SessionEntity>();
    private List<RoomListItem> roomListItems = new List<RoomListItem>();

    public override void Start() {
        base.Start();
        waitPanel = WaitingPanel.Show(this, "Setting Up Collaboration...", Color.white, 1.0f);
        BuildListItems();

        // Subscribing before StartCollaborationSetup lets the handlers receive the statuses that
        // setup reports.
        CollaborationManager.Instance().EventCollaborationStatus += RoomBrowserPanel_EventCollaborationStatus;
        CollaborationManager.Instance().EventSessionStatus += RoomBrowserPanel_EventSessionStatus;

        string key = "test";
        CollaborationManager.Instance().StartCollaborationSetup(key);
    }

    private void RoomBrowserPanel_EventSessionStatus(CollaborationConstants.SessionStatus status) {
        // Any session status, like any collaboration status, ends the waiting panel shown by
        // Start.
        if (waitPanel != null) {
            waitPanel.ClosePanel();
            waitPanel = null;
        }

        if (status == CollaborationConstants.SessionStatus.kSessionJoined) {
            ToastPanel.Toast("Joined Room.", Color.green);
        } else { 
            if (status == CollaborationConstants.SessionStatus.kSessionLeft) {
                ToastPanel.Toast("Left Room.", Color.green);
                // ClosePanel also unsubscribes both handlers.
                ClosePanel();
            } else if (status == CollaborationConstants.SessionStatus.kSessionEstablished) {
                ToastPanel.Toast("Session Created.", Color.green);
            }
        }
    }

    private void RoomBrowserPanel_EventCollaborationStatus(CollaborationConstants.CollaborationStatus status) {
        if (waitPanel != null) {
            waitPanel.ClosePanel();
            waitPanel = null;
        }

        if (status == CollaborationConstants.CollaborationStatus.kCollaborationSetupDone) {
            ToastPanel.Toast("Collaboration Setup Done.", Color.green);

            RefreshRoomsList();
        } else if (status == CollaborationConstants.CollaborationStatus.kCollaborationDisrupted) {
            ToastPanel.Toast("Collaboration Disrupted", Color.red);
        } else if (status == CollaborationConstants.CollaborationStatus.kCollaborationSessionsRefreshed) {
            RefreshRoomsList();
        }
    }

    private void BuildListItems() {
        roomListItems.Clear();

        RoomListItem.xpos = 0;
        RoomListItem.ypos = 0;

        //count
        float c = countX;
        float r = countY;

        for (int i = 0; i < c; i++) {
            for (int j = 0; j < r; j++) {
                RoomListItem item = new RoomListItem(ScrollContent.transform, BrowserPanel);
                roomListItems.Add(item);
            }
        }
    }

    public override void ClosePanel() {
        // Unsubscribing keeps the manager from calling into this panel after it closes.
        CollaborationManager.Instance().EventCollaborationStatus -= RoomBrowserPanel_EventCollaborationStatus;
        CollaborationManager.Instance().EventSessionStatus -= RoomBrowserPanel_EventSessionStatus;

        base.ClosePanel();
    }

    public void CreateNewRoom() {
        CreateRoomPanel panel = LoadPanel<CreateRoomPanel>("Panels/Collaboration/CreateRoomPanel");
        panel.ShowPanel(this, this);
    }

    public void RefreshRoomsList() {
        roomList.Clear();

        roomList = CollaborationManager.Instance().RoomManager.GetSessionsList();
        PopulatePanels(0);
    }

    /// <summary>
    /// Fills the grid items in order starting from roomList[startIndex] and clears the items past
    /// the end. With 7 rooms, startIndex 0 and 25 items, items 0 to 6 show rooms and items 7 to 24
    /// are hidden, which leaves DelayTimer at 7.
    /// </summary>
    private void PopulatePanels(int startIndex) {
        currentIndex = startIndex;

        DelayTimer = 0.0f;
        Debug.Log("POP " + startIndex + " " + roomList.Count + " " + totalPanels);
        for (int i = 0; i < roomListItems.Count; i++) {
            if (i + startIndex >= roomList.Count) {
                roomListItems[i].Clear();
            } else {
                roomListItems[i].SetContent(roomList[i + startIndex]);
                DelayTimer += 1.0f;
            }
        }
    }

    public void onCollaborateCube() {
        // Without a Photon connection this does nothing.
        if (PhotonNetwork.connected) {
            SampleCubeCollaborationPanel scp = LoadPanel<SampleCubeCollaborationPanel>("Panels/Collaboration/SampleCubeCollaboratorPanel");
            scp.ShowModal(this);
        }
    }

    public void onCollaborateModel() {
        SampleModelManagementPanel scp = LoadPanel<SampleModelManagementPanel>("Panels/SampleLoadModelPanel");
        scp.ShowModal(this);
    }
}
