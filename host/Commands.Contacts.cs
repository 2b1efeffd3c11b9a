// The phone's Contacts app: `phonebook` opens it and prints its list.
using ScheduleOne.DevUtilities;
using ScheduleOne.UI.Phone;
using ScheduleOne.UI.Phone.ContactsApp;

namespace BigPimpinHost;

public partial class HostSession
{
    private void RegisterContacts()
    {
        // Opens the phone before the Contacts app and runs one frame so ShownContacts is filled.
        // It then closes them in reverse order. A contact whose relation is still locked is marked
        // " unknown".
        Register("phonebook", a =>
        {
            var app = PlayerSingleton<ContactsApp>.Instance;
            PlayerSingleton<Phone>.Instance.SetIsOpen(true);
            app.SetOpen(true);
            RunFrames(FrameTime);
            foreach (var npc in app.ShownContacts)
                Print($"phonebook {npc.FullName} ({npc.ID}){(npc.RelationData.Unlocked ? "" : " unknown")}");
            app.SetOpen(false);
            PlayerSingleton<Phone>.Instance.SetIsOpen(false);
        });
    }
}
