// Stand-in for the game's ScheduleOne.Persistence and ScheduleOne.Persistence.Loaders namespaces (Assembly-CSharp).
using System;
using System.Collections.Generic;
using System.IO;
using ScheduleOne.DevUtilities;
using ScheduleOne.Persistence.Loaders;
using ScheduleOne.Product;

namespace ScheduleOne.Persistence
{
    // Writes the game's own save files into a save folder.
    public partial class SaveManager : Singleton<SaveManager>
    {
        public string LastSavePath;
        public Action<string> onSaveComplete;

        public void Save(string mainPath)
        {
            Directory.CreateDirectory(mainPath);
            var products = NetworkSingleton<ProductManager>.Instance;
            if (products != null) File.WriteAllText(Path.Combine(mainPath, ProductManagerLoader.FileName), products.GetSaveString());
            ConversationSaves.Save(mainPath);
            GameSaves.Save(mainPath);
            LastSavePath = mainPath;
            onSaveComplete?.Invoke(mainPath);
        }
    }

    // Runs the game's loaders over a save folder, in the game's order.
    public partial class LoadManager : Singleton<LoadManager>
    {
        public string LoadedGameFolderPath;
        public bool IsLoading { get; protected set; }
        public Action onLoadComplete;

        public void Load(string mainPath)
        {
            IsLoading = true;
            LoadedGameFolderPath = mainPath;
            new ProductManagerLoader().Load(mainPath);
            new NPCsLoader().Load(mainPath);
            new QuestsLoader().Load(mainPath);
            IsLoading = false;
            onLoadComplete?.Invoke();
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
        public List<string> LoadedNPCFolders = new List<string>();

        public override void Load(string mainPath)
        {
            LoadedNPCFolders.Clear();
            ConversationSaves.Loaded.Clear();
            if (string.IsNullOrEmpty(mainPath)) return;
            string folder = Path.Combine(mainPath, "NPCs");
            if (!Directory.Exists(folder)) return;
            LoadedNPCFolders.AddRange(Directory.GetDirectories(folder));
            ConversationSaves.Load(LoadedNPCFolders);
            GameSaves.LoadNPCs(LoadedNPCFolders);
        }
    }

    public partial class QuestsLoader : Loader
    {
        public const string FileName = "Quests.json";
        public string LoadedText;

        public override void Load(string mainPath)
        {
            LoadedText = null;
            if (!TryLoadFile(mainPath, FileName, out string contents)) return;
            LoadedText = contents;
            GameSaves.LoadContracts(contents);
        }
    }
}
