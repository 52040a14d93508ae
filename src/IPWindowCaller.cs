/*
 * Dispatches an incoming window request to a window of the session's user interface and builds the
 * reply message. Each case reads its arguments in a fixed order, starting with the window ID, so
 * the reads must match the order in which the sender wrote them. Objects arrive either inline as
 * classified values or as references that are dereferenced before use. Every handled case except
 * the workspace query replies with a PW_GetVisibles message, sometimes carrying a result, and
 * unrecognised message types yield null.
 */
#region using


using Ixdevex;
using Ixdevex.Util;
using Ixdevex.Lists;
using Ixdevex.Desktop;
using Ixdevex.UI.Desktop;

#endregion

namespace Ixdevex.Viewer
{
    internal class IPWindowCaller
    {
        /// <summary>
        /// Callers must allow for a null reply, which comes back for any message type not listed in
        /// the switch.
        /// </summary>
        internal static Message HandleMessage(Session session, Message message)
        {
            Message response;
            int windowID;
	    string paneID;

            UserInterface ui = session.UI;

	    switch(message.MessageType)
	    {
		case MessageType.IPWindow_Show:
		   windowID = message.ReadInt32();
		   IClassified content = message.ReadIClassified();
		   // The layout arrives as a reference and is cast after dereferencing, so a reference to
		   // any other type throws InvalidCastException.
		   Layout layout = (Layout) message.ReadIReference().DeReference(null);
		   string viewID = message.ReadString();
                   ui.GetWindow(windowID).Show(content, layout, viewID);

                   response = new Message(MessageType.PW_GetVisibles);
                   // After showing content, the reply carries the user interface's visible objects
                   // rather than being an empty acknowledgement.
                   ui.AddVisiblesTo(response);

		   break;
		case MessageType.IPWindow_AddTab:
		   windowID = message.ReadInt32();
		   string paneIDPrev = message.ReadString();

		   // In this variant the window chooses the new pane ID and it is sent back in the reply,
		   // whereas IPWindow_AddTab2 takes the ID from the sender and replies empty.
		   paneID = ui.GetWindow(windowID).AddTab(paneIDPrev);
		   response = new Message(MessageType.PW_GetVisibles);
		   response.Append(paneID);
		   break;
		case MessageType.IPWindow_AddTab2:
		   windowID = message.ReadInt32();
		   paneIDPrev = message.ReadString();
		   paneID = message.ReadString();

		   ui.GetWindow(windowID).AddTab(paneIDPrev, paneID);
		   response = new Message(MessageType.PW_GetVisibles);
		   break;
		case MessageType.IPWindow_SplitPane:
		   windowID = message.ReadInt32();
		   paneIDPrev = message.ReadString();
		   // The pane type travels as a 32-bit integer and is rebuilt into a PaneType here.
		   PaneType paneType = new PaneType(message.ReadInt32());

		   paneID = ui.GetWindow(windowID).SplitPane(paneIDPrev, paneType);
		   response = new Message(MessageType.PW_GetVisibles);
		   response.Append(paneID);
		   break;
		case MessageType.IPWindow_SplitPane2:
		   windowID = message.ReadInt32();
		   paneIDPrev = message.ReadString();
		   // Both new pane IDs come from the sender, so unlike IPWindow_SplitPane nothing is
		   // appended to the reply.
		   string paneIDNew = message.ReadString();
		   paneID = message.ReadString();
		   paneType = new PaneType(message.ReadInt32());

		   ui.GetWindow(windowID).SplitPane(paneIDPrev, paneIDNew, paneID, paneType);
		   response = new Message(MessageType.PW_GetVisibles);
		   break;
		case MessageType.IPWindow_RemovePane:
		   windowID = message.ReadInt32();
		   paneID = message.ReadString();

		   ui.GetWindow(windowID).RemovePane(paneID);
		   response = new Message(MessageType.PW_GetVisibles);
		   break;
		case MessageType.IPWindow_SetFocus:
		   windowID = message.ReadInt32();
		   Persistent p = message.ReadIReference().DeReference(null);

		   bool focusChanged = ui.GetWindow(windowID).SetFocus(p);

		   response = new Message(MessageType.PW_GetVisibles);
		   // The reply carries the boolean returned by SetFocus.
		   response.Append(focusChanged);

		   break;
                 case MessageType.IPWindow_SetFocus2:
		   windowID = message.ReadInt32();
		   p = message.ReadIReference().DeReference(null);
		   // The search list is sent inline and cast to IIxdevexList, so any other classified type
		   // throws InvalidCastException.
		   IIxdevexList search = (IIxdevexList) message.ReadIClassified();

		   focusChanged = ui.GetWindow(windowID).SetFocus(p, search);

		   response = new Message(MessageType.PW_GetVisibles);
		   response.Append(focusChanged);

		   break;
		case MessageType.IPWindow_SetFocusToUI:
		   windowID = message.ReadInt32();
		   paneID = message.ReadString();

		   ui.GetWindow(windowID).SetFocus(paneID);

		   response = new Message(MessageType.PW_GetVisibles);
		   break;
		case MessageType.IPWindow_SelectContainer:
		   windowID = message.ReadInt32();
		   ui.GetWindow(windowID).SelectContainer();

		   response = new Message(MessageType.PW_GetVisibles);
		   break;
		case MessageType.IPWindow_GetWorkspace:
		   windowID = message.ReadInt32();
		   Workspace workspace = ui.GetWindow(windowID).Workspace;
		   // The reply is the serialised workspace itself, not a PW_GetVisibles message.
		   response = TreeSerialiser.Serialise(workspace, null);
		   break;
		case MessageType.IPWindow_SetWorkspace:
		   windowID = message.ReadInt32();
		   workspace = (Workspace) message.ReadIReference().DeReference(null);
		  ui.GetWindow(windowID).Workspace = workspace;

		  response = new Message(MessageType.PW_GetVisibles);
		   break;
		case MessageType.IPWindow_GetLayoutStyle:
		   windowID = message.ReadInt32();
		   // The window is cast to IStyled, so a window not implementing it throws
		   // InvalidCastException.
		   LayoutStyle layoutStyle = ((IStyled) ui.GetWindow(windowID)).LayoutStyle;
		   response = new Message(MessageType.PW_GetVisibles);
		   response.Append(layoutStyle);
		   break;
		case MessageType.IPWindow_SetLayoutStyle:
		   windowID = message.ReadInt32();
		   layoutStyle = (LayoutStyle) message.ReadIReference().DeReference(null);
		   ((IStyled) ui.GetWindow(windowID)).LayoutStyle = layoutStyle;

		   response = new Message(MessageType.PW_GetVisibles);
		   break;
		case MessageType.IPWindow_GetPane:
		    windowID = message.ReadInt32();
		    paneID = message.ReadString();

		    Pane pane = ui.GetWindow(windowID).GetPane(paneID);
		     response = new Message(MessageType.PW_GetVisibles);
		     response.AppendIClassified(pane);

		    break;
		default:
		  // Unknown types produce no reply instead of an error.
		  response = null;
		  break;
	    }

	    return response;
        }
    }
}
