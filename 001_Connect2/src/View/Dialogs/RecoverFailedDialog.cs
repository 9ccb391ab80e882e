using Connect2.Resource;

namespace Connect2.View.Dialogs
{
    /// <summary>
    /// Tells that the hotspot could not be restored.
    /// </summary>
    public class RecoverFailedDialog : NotificationDialog
    {
        public RecoverFailedDialog() : base(Text.Dialog.RecoverFailed, DialogButtonType.OK)
        {
        }
    }
}
