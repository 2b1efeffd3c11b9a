// Stand-in for the game's ScheduleOne.Persistence and ScheduleOne.Persistence.Loaders namespaces (Assembly-CSharp).
using System.IO;
using ScheduleOne.DevUtilities;
using ScheduleOne.Persistence.Loaders;
using ScheduleOne.Product;

namespace ScheduleOne.Persistence
{
    // Writes the game's own save files into a save folder.
    public partial class SaveManager : Singleton<SaveManager>
    {
        public void Save(string mainPath)
        {
            Directory.CreateDirectory(mainPath);
            var products = NetworkSingleton<ProductManager>.Instance;
            if (products != null) File.WriteAllText(Path.Combine(mainPath, ProductManagerLoader.FileName), products.GetSaveString());
            ConversationSaves.Save(mainPath);
            GameSaves.Save(mainPath);
        }
    }

    // Runs the game's loaders over a save folder, in the game's order.
    public partial class LoadManager : Singleton<LoadManager>
    {
        public void Load(string mainPath)
        {
            new ProductManagerLoader().Load(mainPath);
            new NPCsLoader().Load(mainPath);
            new QuestsLoader().Load(mainPath);
        }
    }
}

namespace ScheduleOne.Persistence.Loaders
{
    public partial class Loader
    {
        public virtual void Load(string mainPath) { }

        public bool TryLoadFile(string mainPath, string fileName, out string contents)
        {
            contents = null;
            if (string.IsNullOrEmpty(mainPath)) return false;
            string path = Path.Combine(mainPath, fileName);
            if (!File.Exists(path)) return false;
            contents = File.ReadAllText(path);
            return true;
        }
    }

    public partial class ProductManagerLoader : Loader
    {
        public const string FileName = "Products.txt";

        public override void Load(string mainPath)
        {
            if (!TryLoadFile(mainPath, FileName, out string contents)) return;
            var products = NetworkSingleton<ProductManager>.Instance;
            if (products != null) products.Load(contents);
        }
    }

    public partial class NPCsLoader : Loader
    {
        public override void Load(string mainPath)
        {
            ConversationSaves.Loaded.Clear();
            if (string.IsNullOrEmpty(mainPath)) return;
            string folder = Path.Combine(mainPath, "NPCs");
            if (!Directory.Exists(folder)) return;
            string[] npcFolders = Directory.GetDirectories(folder);
            ConversationSaves.Load(npcFolders);
            GameSaves.LoadNPCs(npcFolders);
        }
    }

    public partial class QuestsLoader : Loader
    {
        public const string FileName = "Quests.json";

        public override void Load(string mainPath)
        {
            if (!TryLoadFile(mainPath, FileName, out string contents)) return;
            GameSaves.LoadContracts(contents);
        }
    }
}
