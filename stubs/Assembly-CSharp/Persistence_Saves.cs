// Stand-in for the game's save files of quests (Quests.json, with the contracts) and NPCs (NPCs/<id>/NPC.json) (Assembly-CSharp).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ScheduleOne.Economy;
using ScheduleOne.NPCs;
using ScheduleOne.Product;
using ScheduleOne.Quests;
using UnityEngine;

namespace ScheduleOne.Persistence
{
    public partial class ContractSaveData
    {
        public string GUID;
        public string CustomerID;
        public float Payment;
        public ProductList ProductList;
        public string DeliveryLocationGUID;
        public QuestWindowConfig DeliveryWindow;
        public int ExpiresAfter;
        public bool IsTracked;
    }

    public partial class QuestsSaveData
    {
        public List<ContractSaveData> Contracts = new List<ContractSaveData>();
    }

    public partial class NPCSaveData
    {
        public string ID;
        public bool Unlocked;
    }

    public static partial class GameSaves
    {
        public const string NPCFileName = "NPC.json";

        // The game writes its active contracts into Quests.json and a folder per NPC under NPCs/.
        public static void Save(string mainPath)
        {
            var quests = new QuestsSaveData();
            foreach (var c in Contract.Contracts)
            {
                if (c == null || c.State != EQuestState.Active || c.Customer == null || c.Customer.NPC == null) continue;
                quests.Contracts.Add(new ContractSaveData
                {
                    GUID = c.GUID, CustomerID = c.Customer.NPC.ID, Payment = c.Payment, ProductList = c.ProductList,
                    DeliveryLocationGUID = c.DeliveryLocation != null ? c.DeliveryLocation.GUID.ToString() : null,
                    DeliveryWindow = c.DeliveryWindow, ExpiresAfter = c.ExpiresAfter, IsTracked = c.IsTracked,
                });
            }
            File.WriteAllText(Path.Combine(mainPath, Loaders.QuestsLoader.FileName), JsonConvert.SerializeObject(quests, Formatting.Indented));
            foreach (var npc in NPCManager.NPCRegistry)
            {
                if (npc == null || string.IsNullOrEmpty(npc.ID)) continue;
                string dir = Path.Combine(mainPath, "NPCs", npc.ID);
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, NPCFileName), JsonConvert.SerializeObject(new NPCSaveData { ID = npc.ID, Unlocked = npc.RelationData.Unlocked }));
            }
        }

        // Each saved contract is taken up again by its customer.
        public static void LoadContracts(string json)
        {
            var data = JsonConvert.DeserializeObject<QuestsSaveData>(json);
            if (data == null || data.Contracts == null) return;
            foreach (var c in data.Contracts)
            {
                Customer customer = NPCManager.GetNPC(c.CustomerID)?.GetComponent<Customer>();
                if (customer == null) continue;
                var info = new ContractInfo(c.Payment, c.ProductList, c.DeliveryLocationGUID, c.DeliveryWindow, true, c.ExpiresAfter, 0, false)
                {
                    DeliveryLocation = DeliveryLocation.FindByGUID(c.DeliveryLocationGUID)
                };
                Contract contract = new GameObject("Contract_" + c.CustomerID).AddComponent<Contract>();
                contract.GUID = c.GUID;
                contract.InitializeContract(info, customer);
                contract.SetIsTracked(c.IsTracked);
                customer.CurrentContract = contract;
                customer.SetIsAwaitingDelivery(true);
                contract.Begin();
            }
        }

        public static void LoadNPCs(IEnumerable<string> npcFolders)
        {
            foreach (string dir in npcFolders)
            {
                string file = Path.Combine(dir, NPCFileName);
                if (!File.Exists(file)) continue;
                var data = JsonConvert.DeserializeObject<NPCSaveData>(File.ReadAllText(file));
                NPC npc = data != null ? NPCManager.GetNPC(data.ID) : null;
                if (npc != null && data.Unlocked) npc.RelationData.Unlocked = true;
            }
        }
    }
}
