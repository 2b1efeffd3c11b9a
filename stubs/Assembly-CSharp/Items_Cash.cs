// Stand-in for the game's cash item definition (ScheduleOne.ItemFramework, Assembly-CSharp): its items are cash with a balance.
namespace ScheduleOne.ItemFramework
{
    public partial class CashDefinition : StorableItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new CashInstance(this, 1);
    }
}
