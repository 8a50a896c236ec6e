/*
 * Pairs a Contact with per-send state for one row of the send list. The contact is fixed at
 * construction, and its fields are read straight through. The observable fields hold the send id,
 * the selection flag and the status, and can change and rebind on their own. New rows start
 * selected, with EnvioStatus 1 and the label "Pendente".
 */
using Bellalio.Models;

namespace Bellalio.ViewModels
{
    public partial class SendContactItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private int _envioId;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _enviar = true;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private int _envioStatus = 1;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private SendingStatus _status;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _statusText = "Pendente";

        public Contact Contact { get; }

        public SendContactItem(Contact contact)
        {
            Contact = contact;
        }

        // Proxy properties
        public string Name => Contact.Name;
        /// <summary>
        /// These pass-throughs raise no change notifications, so bindings see Contact changes only
        /// when they read the property again.
        /// </summary>
        public string Ddd => Contact.Ddd;
        public string Phone => Contact.Phone;
        public string Parm1 => Contact.Parm1;
        public string Parm2 => Contact.Parm2;
        public string Parm3 => Contact.Parm3;
        public string Parm4 => Contact.Parm4;
        public string Parm5 => Contact.Parm5;
    }
}
