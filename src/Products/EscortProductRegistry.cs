/*
 * Creates one sellable product definition per tier by cloning a template product from the item
 * registry, then keeps those clones in step with the product manager's lists. RegisterAll builds
 * the clones through Register and PatchItemDefinition and records them in a tier map and a
 * case-insensitive id map. It then adds each clone to the manager and hides it again while the
 * intro is not activated or its tier is locked. Listing flags and prices live in id-keyed
 * dictionaries that are copied out for saving and restored by the Load methods. Visibility changes
 * only raise a pending flag, and TryApplyPendingRefresh later adds or destroys the matching rows
 * in the phone app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using HarmonyLib;

using MelonLoader;

using ScheduleOne;
using ScheduleOne.DevUtilities;
using ScheduleOne.ItemFramework;
using ScheduleOne.Product;
using ScheduleOne.UI.Phone.ProductManagerApp;

using UnityEngine;

using bigpimpin.Brothel;
using bigpimpin.Compat;
using bigpimpin.Helper;
using bigpimpin.NPC;

namespace bigpimpin.Products
{
    /// <summary>
    /// Nothing here ever removes entries from _byTier or _byId, so a second RegisterAll keeps the
    /// clones that the first one stored.
    /// </summary>
    internal static class EscortProductRegistry
    {
        /// <summary>
        /// Maps a tier to its clone. Only Register fills it, and only once per tier.
        /// </summary>
        private static readonly Dictionary<EscortTier, ProductDefinition> _byTier =
            new Dictionary<EscortTier, ProductDefinition>();
        /// <summary>
        /// Maps a product id to its tier, ignoring case, so "BP_ESCORT_STREET" resolves the same as
        /// "bp_escort_street". IsEscortProduct and the unlock checks depend on this map.
        /// </summary>
        private static readonly Dictionary<string, EscortTier> _byId =
            new Dictionary<string, EscortTier>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fallback sprite, cached after its first successful load; the texture behind it is kept
        /// alongside.
        /// </summary>
        private static Sprite _cachedProductSprite;
        private static Texture2D _cachedProductTexture;
        private const string ProductIconResource = "bigpimpin.assets.product.png";

        /// <summary>
        /// Per-tier sprite cache, filled by LoadTierSprite with either a tier image or the
        /// fallback.
        /// </summary>
        private static readonly Dictionary<EscortTier, Sprite> _tierSprites = new Dictionary<EscortTier, Sprite>();
        /// <summary>
        /// Candidate resource names for each tier, tried in order; the first one that decodes is
        /// used.
        /// </summary>
        private static readonly Dictionary<EscortTier, string[]> _tierIconResources = new Dictionary<EscortTier, string[]>
        {
            { EscortTier.Street,       new[] { "bigpimpin.assets.date_street.png",   "bigpimpin.assets.street.png" } },
            { EscortTier.Madam,        new[] { "bigpimpin.assets.date_madam.png",    "bigpimpin.assets.madam.png"  } },
            { EscortTier.Executive,    new[] { "bigpimpin.assets.date_exec.png",     "bigpimpin.assets.executive.png" } },
            { EscortTier.Presidential, new[] { "bigpimpin.assets.date_pres.png",     "bigpimpin.assets.presidencial.png" } },
        };
        /// <summary>
        /// Listing flag per id. A missing key means no decision has been stored yet, which
        /// RefreshVisibility treats differently from a stored false.
        /// </summary>
        private static readonly Dictionary<string, bool> _listedById = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Prices restored from a save. PatchItemDefinition reads them only while a clone is being
        /// patched, so a newly built clone starts at the saved price only if LoadPricesState ran
        /// first.
        /// </summary>
        private static readonly Dictionary<string, int> _persistedPriceById = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the live map rather than a copy, so callers also see tiers that are registered
        /// later.
        /// </summary>
        public static IReadOnlyDictionary<EscortTier, ProductDefinition> All
        {
            get { return _byTier; }
        }

        /// <summary>
        /// Returns null when the tier has not been registered.
        /// </summary>
        public static ProductDefinition Get(EscortTier tier)
        {
            ProductDefinition def;
            _byTier.TryGetValue(tier, out def);
            return def;
        }

        /// <summary>
        /// A null id is looked up as the empty string, which is never a registered key, so the
        /// method returns false instead of throwing.
        /// </summary>
        public static bool TryResolveTier(string productId, out EscortTier tier)
        {
            return _byId.TryGetValue(productId ?? string.Empty, out tier);
        }

        /// <summary>
        /// For an unknown id this returns default(EscortTier), so a miss looks like whichever tier
        /// has that value; TryResolveTier reports the miss instead.
        /// </summary>
        public static EscortTier ResolveTier(string productId)
        {
            EscortTier tier;
            _byId.TryGetValue(productId ?? string.Empty, out tier);
            return tier;
        }

        /// <summary>
        /// False when the id is unknown or when the unlock check throws.
        /// </summary>
        private static bool IsTierUnlocked(string productId)
        {
            try
            {
                EscortTier tier;
                return TryResolveTier(productId, out tier) && EscortDealerUnlocks.IsUnlocked(tier);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsTierUnlocked(ProductDefinition def)
        {
            try
            {
                return def != null && IsTierUnlocked(def.ID);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// If no template is found, nothing is registered and nothing is logged. Tiers that are
        /// already present are skipped inside Register.
        /// </summary>
        public static void RegisterAll()
        {
            try
            {
                ProductDefinition template = TryFindTemplate();
                if (template == null)
                    return;

                // The number given here becomes the base, market and purchase price. For example,
                // Street starts at 350 unless a saved price exists.
                Register(EscortTier.Street, "bp_escort_street", "Street Date", 350, template);
                Register(EscortTier.Madam, "bp_escort_madam", "Madam Date", 500, template);
                Register(EscortTier.Executive, "bp_escort_exec", "Executive Date", 1500, template);
                Register(EscortTier.Presidential, "bp_escort_pres", "Presidential Date", 2500, template);

                // Adds the products and restores stored listing, then applies the activation and
                // unlock gate.
                foreach (ProductDefinition def in _byTier.Values)
                {
                    if (def != null) { SyncWithProductManager(def); ApplyTierVisibilityGate(def); }
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[bigpimpin] EscortProductRegistry.RegisterAll: " + ex);
            }
        }

        /// <summary>
        /// Tries each candidate id in turn. An exception on one candidate is swallowed and the next
        /// one is tried; the method returns null when none resolves to a ProductDefinition.
        /// </summary>
        private static ProductDefinition TryFindTemplate()
        {
            for (int i = 0; i < TemplateCandidates.Length; i++)
            {
                try
                {
                    ItemDefinition item = Registry.GetItem(TemplateCandidates[i]);
                    ProductDefinition product = item != null ? GameCompat.TryCast<ProductDefinition>(item) : null;
                    if (product != null) return product;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// If the registry already holds an item with this id, that item is patched in place
        /// instead of being cloned again, so repeated registration adds no second item.
        /// </summary>
        private static void Register(EscortTier tier, string id, string displayName, int basePrice,
                                     ProductDefinition template)
        {
            try
            {
                if (_byTier.ContainsKey(tier)) return;

                ItemDefinition existing = Registry.GetItem(id);
                ProductDefinition clone;
                if (existing != null)
                {
                    clone = GameCompat.TryCast<ProductDefinition>(existing);
                    if (clone != null)
                        PatchItemDefinition(clone, id, displayName, basePrice, tier);
                }
                else
                {
                    // Instantiate copies the template asset, so every template field carries over
                    // until PatchItemDefinition overrides it.
                    clone = UnityEngine.Object.Instantiate(template);
                    PatchItemDefinition(clone, id, displayName, basePrice, tier);

                    try
                    {
                        // If adding to the registry fails, the clone is still recorded in both
                        // maps below.
                        Singleton<ScheduleOne.Registry>.Instance.AddToRegistry(clone);
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // An existing item that is not a ProductDefinition leaves this tier unregistered.
                if (clone == null) return;

                _byTier[tier] = clone;
                _byId[id] = tier;
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[bigpimpin] EscortProductRegistry.Register(" + id + "): " + ex);
            }
        }

        /// <summary>
        /// Each member is set inside its own try, so one assignment that throws does not stop the
        /// others.
        /// </summary>
        private static void PatchItemDefinition(ProductDefinition clone, string id, string displayName,
                                                int basePrice, EscortTier tier)
        {
            try { clone.name = id; } catch { }
            try { clone.ID = id; } catch { }
            try { clone.Name = displayName; } catch { }
            try { clone.Description = displayName + " booking — handoff at the Midnight Suites door."; } catch { }

            try { clone.BasePrice = basePrice; } catch { }
            try { clone.MarketValue = basePrice; } catch { }
            try { clone.BasePurchasePrice = basePrice; } catch { }

            try
            {
                // Addictiveness rises with the tier: 0, 0.5, 0.75 and 1. Any other tier keeps the
                // template's value.
                switch (tier)
                {
                    case EscortTier.Street:
                        clone.BaseAddictiveness = 0f;
                        break;
                    case EscortTier.Madam:
                        clone.BaseAddictiveness = 0.5f;
                        break;
                    case EscortTier.Executive:
                        clone.BaseAddictiveness = 0.75f;
                        break;
                    case EscortTier.Presidential:
                        clone.BaseAddictiveness = 1f;
                        break;
                }
            }
            catch { }

            // A positive saved price wins over the base price. For example, a saved 600 for
            // bp_escort_madam gives 600 instead of 500, while a saved 0 falls back to 500.
            float initialPrice;
            if (_persistedPriceById.TryGetValue(id, out int persistedPrice) && persistedPrice > 0)
                initialPrice = persistedPrice;
            else
                initialPrice = basePrice;

            try
            {
                var prodMgr = NetworkSingleton<ProductManager>.Instance;
                if (prodMgr != null && prodMgr.ProductPrices != null)
                {
                    // The manager's price map is keyed by the definition object itself, so this
                    // entry belongs to this clone only.
                    prodMgr.ProductPrices[clone] = initialPrice;
                }
            }
            catch { }

            // A stack limit of 1, and cleared equip, station, stored-item, shop and packaging
            // links, keep none of the template's handling on the clone.
            try { clone.StackLimit = 1; } catch { }
            try { clone.FunctionalProduct = null; } catch { }

            try { clone.Equippable = null; } catch { }
            try { clone.StationItem = null; } catch { }
            try { clone.StoredItem = null; } catch { }
            // Tries an empty packaging array first and falls back to null if building the array
            // throws.
            try { clone.ValidPackaging = GameCompat.RefArray<ScheduleOne.Product.Packaging.PackagingDefinition>(0); }
            catch { try { clone.ValidPackaging = null; } catch { } }
            try { clone.ShopCategories = null; } catch { }
            try { clone.CombatUtility = 0f; } catch { }

            try
            {
                // Replaces the template's drug-type list with a single Heroin entry.
                var heroinContainer = new DrugTypeContainer { DrugType = EDrugType.Heroin };
                var drugTypes = new List<DrugTypeContainer>();
                drugTypes.Add(heroinContainer);
                clone.DrugTypes = drugTypes;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[bigpimpin] assign DrugTypes(Heroin) failed for " + id + ": " + ex.Message);
            }

            try
            {
                // If neither a tier image nor the fallback loads, the clone keeps the template's
                // icon.
                Sprite tierSprite = LoadTierSprite(tier);
                if (tierSprite != null)
                    clone.Icon = tierSprite;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// A failed load leaves the cache null, so the next call tries again.
        /// </summary>
        private static Sprite LoadProductSprite()
        {
            if (_cachedProductSprite != null) return _cachedProductSprite;

            _cachedProductSprite = LoadSpriteFromResource(ProductIconResource, out _cachedProductTexture);
            return _cachedProductSprite;
        }

        /// <summary>
        /// Order: cached sprite, then each tier resource in turn, then the shared product sprite.
        /// The fallback is cached under the tier too, but a null fallback is not cached, so later
        /// calls retry.
        /// </summary>
        private static Sprite LoadTierSprite(EscortTier tier)
        {
            if (_tierSprites.TryGetValue(tier, out Sprite cached) && cached != null)
                return cached;

            if (_tierIconResources.TryGetValue(tier, out string[] resNames))
            {
                for (int i = 0; i < resNames.Length; i++)
                {
                    Sprite s = LoadSpriteFromResource(resNames[i], out _);
                    if (s != null) { _tierSprites[tier] = s; return s; }
                }
            }

            Sprite fallback = LoadProductSprite();
            if (fallback != null) _tierSprites[tier] = fallback;
            return fallback;
        }

        /// <summary>
        /// Reads the whole embedded resource into memory. LoadImage resizes the 2x2 placeholder
        /// texture to the decoded image, and the sprite uses the full image with a centred pivot at
        /// 100 pixels per unit. Returns null when the resource is missing, decoding fails or
        /// anything throws.
        /// </summary>
        private static Sprite LoadSpriteFromResource(string resourceName, out Texture2D tex)
        {
            tex = null;
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;

                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);

                    Texture2D loaded = new Texture2D(2, 2);
                    if (!ImageConversion.LoadImage(loaded, data))
                        return null;

                    // DontDestroyOnLoad keeps the texture and sprite alive across scene loads, so
                    // the cached references stay valid.
                    UnityEngine.Object.DontDestroyOnLoad(loaded);
                    tex = loaded;
                    Sprite spr = Sprite.Create(loaded,
                        new Rect(0, 0, loaded.width, loaded.height),
                        new Vector2(0.5f, 0.5f),
                        100f);
                    UnityEngine.Object.DontDestroyOnLoad(spr);
                    return spr;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks by id rather than by reference, so any definition that carries an escort id
        /// counts.
        /// </summary>
        public static bool IsEscortProduct(ProductDefinition def)
        {
            try { return def != null && _byId.ContainsKey(def.ID ?? string.Empty); }
            catch { return false; }
        }

        public static bool IsListed(ProductDefinition def)
        {
            try { return def != null && IsListed(def.ID); }
            catch { return false; }
        }

        /// <summary>
        /// Blank or unknown ids are reported as not listed.
        /// </summary>
        public static bool IsListed(string productId)
        {
            if (string.IsNullOrWhiteSpace(productId)) return false;
            return _listedById.TryGetValue(productId, out bool listed) && listed;
        }

        public static void SetListed(ProductDefinition def, bool listed)
        {
            if (def == null) return;
            try { SetListed(def.ID, listed); }
            catch { }
        }

        /// <summary>
        /// The flag is forced to false while the intro is inactive or the tier is locked, and that
        /// forced value is what gets stored. Because the key now exists, RefreshVisibility will not
        /// auto-list the tier later; only another SetListed call can.
        /// </summary>
        public static void SetListed(string productId, bool listed)
        {
            if (string.IsNullOrWhiteSpace(productId)) return;

            if (!BigPimpinIntro.IsActivated()) listed = false;
            if (!IsTierUnlocked(productId)) listed = false;

            _listedById[productId] = listed;
            SyncListedProduct(productId, listed);
        }

        /// <summary>
        /// Returns a copy, so the save code cannot change internal state through it.
        /// </summary>
        public static Dictionary<string, bool> GetListedStateForSave()
        {
            return new Dictionary<string, bool>(_listedById, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears first, so null input leaves nothing stored. Entries are stored as given, without
        /// the activation and unlock gates, which SyncListedProduct applies when it pushes each one
        /// into ListedProducts.
        /// </summary>
        public static void LoadListedState(Dictionary<string, bool> listedById)
        {
            _listedById.Clear();
            if (listedById == null) return;

            foreach (KeyValuePair<string, bool> kv in listedById)
            {
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                _listedById[kv.Key] = kv.Value;
            }

            foreach (KeyValuePair<string, bool> kv in _listedById)
            {
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                try { SyncListedProduct(kv.Key, kv.Value); }
                catch { }
            }
        }

        /// <summary>
        /// Uses the manager's live price when present and otherwise BasePrice, rounded to the
        /// nearest integer. For example, 499.6 is saved as 500; a result of zero or below is left
        /// out of the save.
        /// </summary>
        public static Dictionary<string, int> GetPricesForSave()
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var prodMgr = NetworkSingleton<ProductManager>.Instance;

                foreach (var kv in _byTier)
                {
                    ProductDefinition def = kv.Value;
                    if (def == null) continue;

                    float live = 0f;
                    if (prodMgr != null &&
                        prodMgr.ProductPrices != null &&
                        prodMgr.ProductPrices.TryGetValue(def, out float fromMgr))
                    {
                        live = fromMgr;
                    }
                    else
                    {
                        live = def.BasePrice;
                    }

                    int rounded = Mathf.RoundToInt(live);
                    if (rounded > 0) result[def.ID] = rounded;
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Drops the previous saved prices even when the input is null. Items already in the
        /// registry get their price pushed into the manager immediately; the others are only kept
        /// for PatchItemDefinition to use later.
        /// </summary>
        public static void LoadPricesState(Dictionary<string, int> prices)
        {
            _persistedPriceById.Clear();
            var prodMgr = NetworkSingleton<ProductManager>.Instance;
            if (prices == null) return;

            foreach (var kv in prices)
            {
                if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value <= 0) continue;
                _persistedPriceById[kv.Key] = kv.Value;

                ProductDefinition def = null;
                try
                {
                    ItemDefinition item = Registry.GetItem(kv.Key);
                    def = item != null ? GameCompat.TryCast<ProductDefinition>(item) : null;
                }
                catch { }

                if (def == null)
                {
                    continue;
                }

                try
                {
                    if (prodMgr != null && prodMgr.ProductPrices != null)
                    {
                        prodMgr.ProductPrices[def] = kv.Value;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns early when the product may be shown. Otherwise it removes the product from
        /// AllProducts, DiscoveredProducts and ListedProducts while leaving the stored listing flag
        /// alone, so the listing comes back through SyncWithProductManager once the gate lifts.
        /// </summary>
        private static void ApplyTierVisibilityGate(ProductDefinition def)
        {
            if (def == null) return;
            if (BigPimpinIntro.IsActivated() && IsTierUnlocked(def)) return;

            try
            {
                var mgr = NetworkSingleton<ProductManager>.Instance;
                if (mgr?.AllProducts != null && mgr.AllProducts.Contains(def))
                    mgr.AllProducts.Remove(def);
            }
            catch { }

            try
            {
                var discovered = ProductManager.DiscoveredProducts;
                if (discovered != null && discovered.Contains(def))
                    discovered.Remove(def);
            }
            catch { }

            try { SyncListedProduct(def.ID, false); }
            catch { }
        }


        /// <summary>
        /// Adds the product to AllProducts and DiscoveredProducts without duplicating it, then
        /// re-pushes any stored listing flag; SyncListedProduct still applies the gates to that
        /// flag.
        /// </summary>
        private static void SyncWithProductManager(ProductDefinition def)
        {
            try
            {
                var mgr = NetworkSingleton<ProductManager>.Instance;
                if (mgr != null)
                {
                    var allProducts = mgr.AllProducts;
                    if (allProducts != null && !allProducts.Contains(def))
                        allProducts.Add(def);
                }
            }
            catch { }

            try
            {
                var discovered = ProductManager.DiscoveredProducts;
                if (discovered != null && !discovered.Contains(def))
                    discovered.Add(def);
            }
            catch { }

            try
            {
                if (def != null && _listedById.TryGetValue(def.ID, out bool listed))
                    SyncListedProduct(def.ID, listed);
            }
            catch { }
        }

        /// <summary>
        /// Unlike RefreshVisibility, this never creates new listing entries; it only re-syncs and
        /// re-gates what already exists.
        /// </summary>
        public static void ReapplyVisibility()
        {
            try
            {
                foreach (ProductDefinition def in _byTier.Values)
                {
                    if (def == null) continue;
                    SyncWithProductManager(def);
                    ApplyTierVisibilityGate(def);
                }

                RequestProductManagerRefresh();
            }
            catch { }
        }

        public static void RefreshVisibility()
        {
            try
            {
                foreach (ProductDefinition def in _byTier.Values)
                {
                    if (def == null) continue;

                    SyncWithProductManager(def);

                    // Lists an unlocked tier that has no stored listing yet, so a tier the player
                    // unlisted stays unlisted.
                    if (BigPimpinIntro.IsActivated() && IsTierUnlocked(def) && !_listedById.ContainsKey(def.ID))
                        SetListed(def, true);

                    ApplyTierVisibilityGate(def);
                }

                RequestProductManagerRefresh();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Resolves the product through the registry rather than _byTier, so it works on any
        /// product id. It only adds or removes when the current state differs, which keeps
        /// ListedProducts free of duplicates.
        /// </summary>
        private static void SyncListedProduct(string productId, bool listed)
        {
            if (!BigPimpinIntro.IsActivated()) listed = false;
            if (listed && !IsTierUnlocked(productId)) listed = false;

            ProductDefinition def = null;
            try
            {
                ItemDefinition item = Registry.GetItem(productId);
                def = item != null ? GameCompat.TryCast<ProductDefinition>(item) : null;
            }
            catch { }
            if (def == null) return;

            try
            {
                List<ProductDefinition> list = ProductManager.ListedProducts;
                if (list == null) return;

                bool currently = list.Contains(def);
                if (listed && !currently) list.Add(def);
                else if (!listed && currently) list.Remove(def);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Removes the products from DiscoveredProducts and ListedProducts only; AllProducts and
        /// the stored listing flags are not touched.
        /// </summary>
        public static void PurgeFromProductManagerLists()
        {
            foreach (ProductDefinition def in _byTier.Values)
            {
                if (def == null) continue;
                try
                {
                    List<ProductDefinition> discovered = ProductManager.DiscoveredProducts;
                    if (discovered != null && discovered.Contains(def))
                        discovered.Remove(def);
                }
                catch { }
                try
                {
                    List<ProductDefinition> listed = ProductManager.ListedProducts;
                    if (listed != null && listed.Contains(def))
                        listed.Remove(def);
                }
                catch { }
            }
        }


        /// <summary>
        /// Set by RequestProductManagerRefresh and consumed by TryApplyPendingRefresh, so several
        /// requests collapse into one pass over the app's rows.
        /// </summary>
        private static bool _pendingRefresh;

        public static void RequestProductManagerRefresh()
        {
            _pendingRefresh = true;
        }

        /// <summary>
        /// The flag is cleared before the app is searched for, so a request made while no app
        /// exists is dropped rather than retried.
        /// </summary>
        public static void TryApplyPendingRefresh()
        {
            if (!_pendingRefresh) return;
            _pendingRefresh = false;

            // The Product Manager app gets a row for each discovered escort and loses the rows of
            // hidden ones.
            ProductManagerApp app = UnityEngine.Object.FindObjectOfType<ProductManagerApp>(true);
            if (app == null) return;
            ProductEntry[] entries = app.GetComponentsInChildren<ProductEntry>(true);
            foreach (ProductDefinition def in _byTier.Values)
            {
                // Rows are matched to products by reference to the definition object.
                ProductEntry entry = Array.Find(entries, e => e != null && e.Definition == def);
                bool discovered = ProductManager.DiscoveredProducts.Contains(def);
                if (discovered && entry == null) app.CreateEntry(def);
                else if (!discovered && entry != null) UnityEngine.Object.Destroy(entry.gameObject);
            }
        }

        /// <summary>
        /// Registry ids that TryFindTemplate tries in order as the clone source.
        /// </summary>
        private static readonly string[] TemplateCandidates = new string[]
        {
            "ogkush",
        };
    }
}
