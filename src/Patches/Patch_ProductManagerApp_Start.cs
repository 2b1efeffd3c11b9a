/*
 * Patches the product manager app's Start so escort products get their own section. The prefix
 * runs first and makes sure the app's container list holds a Heroin-typed ProductTypeContainer. If
 * none exists, it clones a whole section from another product container, relabels the clone's
 * headings to "Escorts", points the container at the clone's own grid and appends it to the list.
 * The postfix then swaps "Heroin" for "Escorts" in that container's labels and reparents every
 * ProductEntry that EscortProductRegistry marks as an escort into the Heroin container's grid. A
 * nested patch on ProductEntry.Initialize repeats the ensure-and-move step for each escort entry,
 * so rows built after Start also land in the section.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using ScheduleOne.Product;
using ScheduleOne.UI.Phone.ProductManagerApp;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using bigpimpin.Products;

namespace bigpimpin.Patches
{
    /// <summary>
    /// Builds a dedicated "Escorts" inventory section in Product Manager by cloning the game's
    /// section and its header sibling, and moves escort entries into it.
    /// Other sections are untouched.
    /// </summary>
    [HarmonyPatch(typeof(ProductManagerApp), nameof(ProductManagerApp.Start))]
    internal static class Patch_ProductManagerApp_Start
    {
        /// <summary>
        /// Searched for, case-insensitively, in labels under Heroin containers; only its first
        /// occurrence in each label is replaced.
        /// </summary>
        private const string OldLabel = "Heroin";
        /// <summary>
        /// Written either in place of OldLabel or as the whole text of cloned heading labels.
        /// </summary>
        private const string NewLabel = "Escorts";

        private const string EscortsContainerName = "BigPimpin_EscortsContainer";
        /// <summary>
        /// IsEscortsHeader also accepts "Heroin_EscortsHeader", the name CloneAndPlaceHeader gives
        /// its clones, so headers from either path are found and removed.
        /// </summary>
        private const string EscortsHeaderName = "BigPimpin_EscortsHeader";
        private const string ProductEntryContextName = "ProductEntry";

        /// <summary>
        /// One counter is shared by all three log messages in MoveEscortEntriesToDedicatedSection.
        /// The skip messages log only while it is below 3 and the summary only while it is below 6,
        /// and each message increments it, so at most six lines are logged in total.
        /// </summary>
        private static int _moveLogCount;
        /// <summary>
        /// Set only once a snapshot has actually been written, so a call with no parent does not
        /// use up the one snapshot.
        /// </summary>
        private static bool _layoutSnapshotLogged;

        /// <summary>
        /// Runs before Start, so the cloned container is already in ProductTypeContainers when
        /// Start iterates it. Any exception is caught and logged so it does not propagate out of
        /// the prefix.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(ProductManagerApp __instance)
        {
            try
            {
                if (__instance == null) return;
                EnsureHeroinContainer(__instance);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[bigpimpin] ensure Heroin container failed: " + ex.Message);
            }
        }

        // If no ProductTypeContainer has drugType HEROIN, clone one from a real product
        // container so the panel has its own Entries grid.
        private static void EnsureHeroinContainer(ProductManagerApp app)
        {
            // The list is mutated in place: a clone added here is what FindEscortContainer and
            // RenameHeroinTab find later.
            List<ProductTypeContainer> containers = app.ProductTypeContainers;
            if (containers == null) return;

            ProductTypeContainer template = null;
            ProductTypeContainer escortsSourceContainer = null;
            // Records a Heroin container if there is one, and takes the first non-Heroin container
            // whose entries rect carries a layout group as the template. If several containers are
            // Heroin, the last one wins, and a Heroin container is never used as the template.
            for (int i = 0; i < containers.Count; i++)
            {
                ProductTypeContainer pc = containers[i];
                if (pc == null) continue;
                if (pc.DrugType == EDrugType.Heroin) { escortsSourceContainer = pc; continue; }
                if (template == null && pc.Enteries != null && LooksLikeProductGrid(pc.Enteries)) template = pc;
            }

            // Once a container in the list reports Heroin, later calls only normalize it instead
            // of cloning another section.
            if (escortsSourceContainer != null)
            {
                NormalizeHeroinContainer(escortsSourceContainer);
                return;
            }

            if (template == null || template.Enteries == null)
            {
                MelonLogger.Warning("No template ProductTypeContainer with Container found.");
                return;
            }

            // The clone relies on the hierarchy being entries grid, then its section, then the
            // shared content parent that holds all sections.
            RectTransform srcEntries = template.Enteries;
            Transform srcSection = srcEntries != null ? srcEntries.parent : null;
            Transform content = srcSection != null ? srcSection.parent : null;
            if (srcSection == null || content == null)
            {
                MelonLogger.Warning("Cannot resolve Section/Content (srcEntries=" +
                    (srcEntries == null ? "null" : srcEntries.name) + ", srcSection=" +
                    (srcSection == null ? "null" : srcSection.name) + ", content=" +
                    (content == null ? "null" : content.name) + ").");
                return;
            }

            // Clone the whole section (Title + Entries + None), not only the entries container,
            // so the escort panel shows heading text like the stock sections.
            MelonLogger.Msg("Template chain srcEntries='" + srcEntries.name + "' srcSection='" +
                srcSection.name + "' content='" + content.name + "'.");
            GameObject cloneObj;
            // Instantiated directly under content, with worldPositionStays false so the copy keeps
            // the template's local layout values.
            try { cloneObj = UnityEngine.Object.Instantiate(srcSection.gameObject, content, false); }
            catch (Exception ex) { MelonLogger.Warning("Section Instantiate failed: " + ex.Message); return; }

            // Kept inactive while its rows are stripped, its labels rewritten and its container
            // rewired; it is only activated at the end, after every check has passed.
            cloneObj.SetActive(false);
            // This exact name is what IsEscortsSection tests, which decides whether headers get
            // managed later.
            cloneObj.name = "BigPimpin_EscortsSection";

            RectTransform section = cloneObj.GetComponent<RectTransform>();
            if (section == null) { UnityEngine.Object.Destroy(cloneObj); MelonLogger.Warning("Cloned section has no RectTransform."); return; }
            // Places the new section after every existing section in content.
            section.SetAsLastSibling();

            Transform cloneEntriesGo = null;
            Transform cloneNoneGo = null;
            // The clone's children keep the template's names, so the entries and none display are
            // found by name first. "None" is assumed when the template has no none display.
            string expectedEntriesName = srcEntries.name;
            string expectedNoneName = (template._noneDisplay != null) ? template._noneDisplay.name : "None";

            for (int ci = 0; ci < section.childCount; ci++)
            {
                Transform child = section.GetChild(ci);
                if (child == null) continue;
                // The else-if keeps one child from being taken as both the entries and the none
                // display.
                if (cloneEntriesGo == null && string.Equals(child.name, expectedEntriesName, StringComparison.Ordinal)) cloneEntriesGo = child;
                else if (cloneNoneGo == null && string.Equals(child.name, expectedNoneName, StringComparison.Ordinal)) cloneNoneGo = child;
            }
            // If no child has the expected name, the first child with any layout group is taken as
            // the entries grid.
            if (cloneEntriesGo == null)
            {
                for (int ci = 0; ci < section.childCount; ci++)
                {
                    Transform child = section.GetChild(ci);
                    if (child == null) continue;
                    if (child.GetComponent<GridLayoutGroup>() != null
                        || child.GetComponent<HorizontalLayoutGroup>() != null
                        || child.GetComponent<VerticalLayoutGroup>() != null)
                    {
                        cloneEntriesGo = child;
                        break;
                    }
                }
            }
            if (cloneEntriesGo == null)
            {
                UnityEngine.Object.Destroy(cloneObj);
                MelonLogger.Warning("[bigpimpin] clone has no Entries-like child.");
                return;
            }

            RectTransform cloneEntries = cloneEntriesGo.GetComponent<RectTransform>();
            RectTransform cloneNoneDisplay = (cloneNoneGo != null) ? cloneNoneGo.GetComponent<RectTransform>() : null;
            if (cloneEntries == null)
            {
                UnityEngine.Object.Destroy(cloneObj);
                MelonLogger.Warning("[bigpimpin] cloneEntries has no RectTransform.");
                return;
            }

            // Strip cloned rows so only escort entries appear later.
            int childCount = cloneEntries.childCount;
            for (int ri = 0; ri < childCount; ri++)
            {
                Transform childRow = cloneEntries.GetChild(ri);
                if (childRow != null) UnityEngine.Object.Destroy(childRow.gameObject);
            }

            // Title (in section, outside the rows container) — set heading to "Escorts".
            try
            {
                // Every label outside the rows container and the none display, including inactive
                // ones, is overwritten with the new label as a whole, which covers the section
                // title.
                TextMeshProUGUI[] tmps = cloneObj.GetComponentsInChildren<TextMeshProUGUI>(true);
                if (tmps != null)
                {
                    for (int i = 0; i < tmps.Length; i++)
                    {
                        TextMeshProUGUI tmp = tmps[i];
                        if (tmp == null) continue;
                        // Only heading labels outside the rows container and the None display are
                        // set to the new label.
                        if (tmp.transform.IsChildOf(cloneEntries)) continue;
                        if (cloneNoneDisplay != null && tmp.transform.IsChildOf(cloneNoneDisplay)) continue;
                        tmp.text = NewLabel;
                    }
                }
                Text[] texts = cloneObj.GetComponentsInChildren<Text>(true);
                if (texts != null)
                {
                    for (int i = 0; i < texts.Length; i++)
                    {
                        Text text = texts[i];
                        if (text == null) continue;
                        if (text.transform.IsChildOf(cloneEntries)) continue;
                        if (cloneNoneDisplay != null && text.transform.IsChildOf(cloneNoneDisplay)) continue;
                        text.text = NewLabel;
                    }
                }
            } catch { }

            cloneEntries.gameObject.name = "Heroin_EscortsContainer";
            if (cloneNoneDisplay != null) cloneNoneDisplay.gameObject.name = "Heroin_EscortsNoneDisplay";

            // The component is looked for on the section root first, then on any descendant,
            // including inactive ones.
            ProductTypeContainer clonedContainer = cloneObj.GetComponent<ProductTypeContainer>();
            if (clonedContainer == null) clonedContainer = cloneObj.GetComponentInChildren<ProductTypeContainer>(true);
            if (clonedContainer == null)
            {
                UnityEngine.Object.Destroy(cloneObj);
                MelonLogger.Warning("Escorts clone has no ProductTypeContainer component.");
                return;
            }

            // The fields are set directly so the cloned container reports Heroin and fills its own
            // empty grid and none display, not the template's.
            clonedContainer._drugType = EDrugType.Heroin;
            clonedContainer._enteries = cloneEntries;
            clonedContainer._noneDisplay = cloneNoneDisplay;
            // Appending to the app's own list is what lets Start and the lookup helpers treat the
            // clone like a stock container.
            containers.Add(clonedContainer);

            try { cloneObj.SetActive(true); } catch { }
            MelonLogger.Msg("Escorts section cloned (Section+Title+Entries+None) and appended to Content.");
        }

        /// <summary>
        /// Checks only the rect itself, not its children, for any of the three layout groups; any
        /// exception counts as no grid.
        /// </summary>
        private static bool LooksLikeProductGrid(RectTransform rect)
        {
            if (rect == null) return false;
            try
            {
                if (rect.GetComponent<GridLayoutGroup>() != null) return true;
                if (rect.GetComponent<HorizontalLayoutGroup>() != null) return true;
                if (rect.GetComponent<VerticalLayoutGroup>() != null) return true;
            }
            catch { }
            return false;
        }

        // An existing Heroin container is renamed and activated; inside the cloned
        // Escorts section it is moved last and gets a fresh header cloned in front of it.
        private static void NormalizeHeroinContainer(ProductTypeContainer heroinContainer)
        {
            try
            {
                RectTransform entries = heroinContainer?.Enteries;
                if (entries == null) return;

                Transform section = entries.parent;
                if (!IsEscortsSection(section))
                {
                    entries.gameObject.name = EscortsContainerName;
                    entries.gameObject.SetActive(true);
                    return;
                }

                entries.gameObject.name = EscortsContainerName;
                RemoveExistingEscortsHeaders(section);
                // Moving the grid last first means the header inserted at its index ends up
                // directly above it.
                entries.SetAsLastSibling();

                // The header comes from the sibling just before another grid in the same section;
                // if there is none, the sibling just before the escort grid itself is used.
                CloneAndPlaceHeader(FindTemplateContainer(entries) ?? entries, entries);
                entries.gameObject.SetActive(true);
            }
            catch { }
        }

        /// <summary>
        /// Returns the first sibling of exclude that has a layout group and no TextMeshPro label
        /// anywhere below it, or null if none qualifies or anything throws.
        /// </summary>
        private static RectTransform FindTemplateContainer(RectTransform exclude)
        {
            try
            {
                Transform section = exclude?.parent;
                if (section == null) return null;
                for (int i = 0; i < section.childCount; i++)
                {
                    RectTransform sibling = section.GetChild(i) as RectTransform;
                    if (sibling == null || sibling == exclude) continue;
                    if (sibling.GetComponentInChildren<TextMeshProUGUI>(true) != null) continue;
                    if (LooksLikeProductGrid(sibling)) return sibling;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Walks backwards over the children. Destroy is deferred, so the removed headers stay in
        /// place as children until the frame ends, and later lookups in the same frame skip them by
        /// name.
        /// </summary>
        private static void RemoveExistingEscortsHeaders(Transform parent)
        {
            if (parent == null) return;
            try
            {
                for (int i = parent.childCount - 1; i >= 0; i--)
                {
                    Transform child = parent.GetChild(i);
                    if (child == null) continue;
                    if (!IsEscortsHeader(child)) continue;
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }
            catch { }
        }

        /// <summary>
        /// Clones the sibling directly before srcContainer as a header, but only if it holds a
        /// TextMeshPro label. Nothing is cloned when srcContainer is the first child.
        /// </summary>
        private static void CloneAndPlaceHeader(RectTransform srcContainer, RectTransform cloneContainer)
        {
            Transform parent = srcContainer.parent;
            if (parent == null) return;

            int containerIdx = srcContainer.GetSiblingIndex();
            // Index 0 means there is no previous sibling that could serve as a header.
            if (containerIdx <= 0) return;

            Transform src = parent.GetChild(containerIdx - 1);
            if (src == null) return;
            if (src.GetComponentInChildren<TextMeshProUGUI>(true) == null) return;

            GameObject cloneObj;
            try { cloneObj = UnityEngine.Object.Instantiate(src.gameObject, parent, false); }
            catch (Exception ex) { MelonLogger.Warning("Header Instantiate failed: " + ex.Message); return; }

            cloneObj.SetActive(false);
            // This name is one of the two that IsEscortsHeader recognises.
            cloneObj.name = "Heroin_EscortsHeader";

            // Unlike ReplaceLabelsInTree, every label in the cloned header is set to the new label
            // outright, whatever it said before.
            TextMeshProUGUI[] tmps = cloneObj.GetComponentsInChildren<TextMeshProUGUI>(true);
            if (tmps != null)
            {
                for (int i = 0; i < tmps.Length; i++)
                {
                    TextMeshProUGUI tmp = tmps[i];
                    if (tmp == null) continue;
                    tmp.text = NewLabel;
                }
            }
            Text[] texts = cloneObj.GetComponentsInChildren<Text>(true);
            if (texts != null)
            {
                for (int i = 0; i < texts.Length; i++)
                {
                    Text text = texts[i];
                    if (text == null) continue;
                    text.text = NewLabel;
                }
            }

            RectTransform headerRect = cloneObj.GetComponent<RectTransform>();
            if (headerRect != null)
            {
                // The clone is appended last, so taking the container's index shifts the container
                // down by one. For example, with the grid at index 4 of 5 children, the clone is
                // added at 5 and then set to 4, which moves the grid to 5.
                headerRect.SetSiblingIndex(cloneContainer.GetSiblingIndex());
            }

            cloneObj.SetActive(true);
        }

        /// <summary>
        /// Runs after Start has filled the containers, so the labels exist and the entries can be
        /// found and moved.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ProductManagerApp __instance)
        {
            try
            {
                if (__instance == null) return;
                MelonLogger.Msg("[bigpimpin] Start postfix fired.");
                // Relabelling runs before the move. Any failure in either step is reported with
                // the same rename warning.
                RenameHeroinTab(__instance);
                MoveEscortEntriesToDedicatedSection(__instance);
            }
            catch (Exception ex) { MelonLogger.Warning("Rename Heroin tab failed: " + ex.Message); }
        }

        /// <summary>
        /// For each Heroin container it rewrites labels under the entries grid, under its parent
        /// section (which includes the grid's rows again) and under the none display. Any label
        /// there that contains "Heroin" is changed, row labels included.
        /// </summary>
        private static void RenameHeroinTab(ProductManagerApp app)
        {
            List<ProductTypeContainer> containers = app.ProductTypeContainers;
            if (containers == null) return;

            for (int i = 0; i < containers.Count; i++)
            {
                ProductTypeContainer pc = containers[i];
                if (pc == null) continue;
                if (pc.DrugType != EDrugType.Heroin) continue;

                if (pc.Enteries != null)
                {
                    ReplaceLabelsInTree(pc.Enteries.gameObject);
                    if (pc.Enteries.parent != null) ReplaceLabelsInTree(pc.Enteries.parent.gameObject);
                }
                if (pc._noneDisplay != null) ReplaceLabelsInTree(pc._noneDisplay.gameObject);
            }
        }

        /// <summary>
        /// Ensures the container first and then moves entries, since the move is skipped when no
        /// Heroin container exists.
        /// </summary>
        internal static void EnsureAndMoveEscorts(ProductManagerApp app)
        {
            if (app == null) return;
            EnsureHeroinContainer(app);
            MoveEscortEntriesToDedicatedSection(app);
        }

        private static void MoveEscortEntriesToDedicatedSection(ProductManagerApp app)
        {
            if (app == null) return;

            // The lookup also renames the container's grid object to EscortsContainerName.
            RectTransform heroinContainer = FindEscortContainer(app);
            if (heroinContainer == null)
            {
                if (_moveLogCount < 3)
                {
                    _moveLogCount++;
                    MelonLogger.Msg("MoveEscorts skipped (no Heroin/Escort container).");
                }
                return;
            }

            // Keeps the escort grid last among its siblings before a header is inserted above it.
            try { heroinContainer.SetAsLastSibling(); } catch { }
            try { EnsureEscortsHeader(heroinContainer); } catch { }

            // Includes inactive objects, so entries in hidden sections are moved as well.
            ProductEntry[] entries = app.GetComponentsInChildren<ProductEntry>(true);
            int totalEntries = entries == null ? 0 : entries.Length;
            if (entries == null || entries.Length == 0)
            {
                if (_moveLogCount < 3)
                {
                    _moveLogCount++;
                    MelonLogger.Msg("MoveEscorts found 0 ProductEntries in app subtree.");
                }
                return;
            }

            int moved = 0;
            int escortEntries = 0;

            for (int i = 0; i < entries.Length; i++)
            {
                ProductEntry entry = entries[i];
                if (entry == null) continue;
                ProductDefinition def;
                try { def = entry.Definition; } catch { def = null; }
                if (!EscortProductRegistry.IsEscortProduct(def)) continue;
                escortEntries++;

                RectTransform entryRect = entry.transform as RectTransform;
                if (entryRect == null) continue;
                // Entries already in the escort grid are counted but not reparented, so repeated
                // calls only move new rows.
                if (entryRect.parent == heroinContainer) continue;
                try
                {
                    // worldPositionStays false keeps local layout values so the grid's layout
                    // group can position the row.
                    entryRect.SetParent(heroinContainer, false);
                    moved++;
                }
                catch { }
            }

            // The grid is rebuilt first and then its section, so the section's size reflects the
            // new rows in the same frame.
            try { UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(heroinContainer); } catch { }
            try
            {
                RectTransform section = heroinContainer.parent as RectTransform;
                if (section != null) UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(section);
            }
            catch { }

            if (_moveLogCount < 6)
            {
                _moveLogCount++;
                MelonLogger.Msg("MoveEscorts total=" + totalEntries + " escorts=" + escortEntries + " moved=" + moved + ".");
            }

            LogLayoutSnapshotOnce(heroinContainer);
        }

        /// <summary>
        /// Logs each sibling of the escort grid with its name, active flag and first TextMeshPro
        /// text, then the grandparent's child count. It writes at most one snapshot per session.
        /// </summary>
        private static void LogLayoutSnapshotOnce(RectTransform escortContainer)
        {
            if (_layoutSnapshotLogged) return;
            try
            {
                Transform parent = escortContainer.parent;
                if (parent == null) return;
                _layoutSnapshotLogged = true;
                MelonLogger.Msg("EscortContainer parent='" + parent.name + "' childCount=" + parent.childCount
                    + " escortIndex=" + escortContainer.GetSiblingIndex());
                int n = parent.childCount;
                for (int i = 0; i < n; i++)
                {
                    Transform child = parent.GetChild(i);
                    if (child == null) continue;
                    string tmp = "";
                    try
                    {
                        TextMeshProUGUI label = child.GetComponentInChildren<TextMeshProUGUI>(true);
                        if (label != null) tmp = label.text;
                    }
                    catch { }
                    MelonLogger.Msg("[" + i + "] '" + child.name + "' active=" + child.gameObject.activeSelf + " tmp='" + tmp + "'");
                }
                Transform gp = parent.parent;
                if (gp != null) MelonLogger.Msg("Grandparent='" + gp.name + "' grandChildCount=" + gp.childCount);
            }
            catch (Exception ex) { MelonLogger.Warning("Snapshot failed: " + ex.Message); }
        }

        /// <summary>
        /// Filters to escort entries, finds the owning app through the parent chain or, failing
        /// that, a scene search that includes inactive objects, and then runs the full
        /// ensure-and-move pass. Each call rescans every entry in the app, not only this one.
        /// </summary>
        internal static void MoveVisibleEscortEntry(ProductEntry entry)
        {
            try
            {
                if (entry == null) return;
                ProductDefinition def;
                try { def = entry.Definition; } catch { def = null; }
                if (!EscortProductRegistry.IsEscortProduct(def)) return;

                ProductManagerApp app =
                    entry.GetComponentInParent<ProductManagerApp>(true)
                    ?? UnityEngine.Object.FindObjectOfType<ProductManagerApp>(true);
                if (app == null) return;

                EnsureHeroinContainer(app);
                MoveEscortEntriesToDedicatedSection(app);
            }
            catch { }
        }

        /// <summary>
        /// Returns the entries grid of the first Heroin container that has one, renaming the grid
        /// as a side effect, or null when no such container exists.
        /// </summary>
        private static RectTransform FindEscortContainer(ProductManagerApp app)
        {
            List<ProductTypeContainer> containers = app.ProductTypeContainers;
            if (containers == null) return null;

            for (int i = 0; i < containers.Count; i++)
            {
                ProductTypeContainer pc = containers[i];
                if (pc == null || pc.DrugType != EDrugType.Heroin) continue;
                if (pc.Enteries == null) continue;
                try
                {
                    pc.Enteries.gameObject.name = EscortsContainerName;
                }
                catch { }
                return pc.Enteries;
            }
            return null;
        }

        /// <summary>
        /// Inside the cloned Escorts section, replaces any earlier escort header with a fresh clone
        /// of the nearest header row and places it directly above the escort container.
        /// TextMeshProUGUI and legacy UI.Text labels are both set.
        /// </summary>
        private static void EnsureEscortsHeader(RectTransform escortContainer)
        {
            Transform parent = escortContainer?.parent;
            if (parent == null) return;

            // Headers are only managed inside the cloned escort section; stock sections keep their
            // own title.
            if (!IsEscortsSection(parent)) return;

            RemoveExistingEscortsHeaders(parent);

            // Still valid after the removal above because destroyed headers stay children until
            // the frame ends.
            int escortIdx = escortContainer.GetSiblingIndex();
            Transform src = FindNearestHeaderBefore(parent, escortIdx);
            // When no labelled sibling sits above the grid, any labelled sibling in the section is
            // used instead.
            if (src == null) src = FindAnyHeader(parent);
            if (src == null) return;

            GameObject clone = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
            clone.SetActive(false);
            clone.name = EscortsHeaderName;
            SetHeaderText(clone);

            RectTransform headerRect = clone.GetComponent<RectTransform>();
            // Same index shift as in CloneAndPlaceHeader: the header takes the grid's slot and the
            // grid moves down by one.
            if (headerRect != null) headerRect.SetSiblingIndex(escortContainer.GetSiblingIndex());
            clone.SetActive(true);
        }

        /// <summary>
        /// Scans back from the sibling just before beforeIndex and returns the first child with a
        /// TextMeshPro label, skipping escort headers that are waiting to be destroyed.
        /// </summary>
        private static Transform FindNearestHeaderBefore(Transform parent, int beforeIndex)
        {
            for (int i = beforeIndex - 1; i >= 0; i--)
            {
                Transform t = parent.GetChild(i);
                if (IsEscortsHeader(t)) continue;
                if (t.GetComponentInChildren<TextMeshProUGUI>(true) != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Same test as FindNearestHeaderBefore, but scans forward from the first child.
        /// </summary>
        private static Transform FindAnyHeader(Transform parent)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform t = parent.GetChild(i);
                if (IsEscortsHeader(t)) continue;
                if (t.GetComponentInChildren<TextMeshProUGUI>(true) != null) return t;
            }
            return null;
        }

        private static bool IsEscortsHeader(Transform transform)
        {
            return transform != null
                && (string.Equals(transform.name, "Heroin_EscortsHeader", StringComparison.Ordinal)
                    || string.Equals(transform.name, EscortsHeaderName, StringComparison.Ordinal));
        }

        /// <summary>
        /// Matches only the name given to the cloned section in EnsureHeroinContainer.
        /// </summary>
        private static bool IsEscortsSection(Transform transform)
        {
            return transform != null
                && string.Equals(transform.name, "BigPimpin_EscortsSection", StringComparison.Ordinal);
        }

        /// <summary>
        /// Overwrites every TextMeshPro and legacy Text label under root, inactive ones included.
        /// </summary>
        private static void SetHeaderText(GameObject root)
        {
            TextMeshProUGUI[] tmps = root.GetComponentsInChildren<TextMeshProUGUI>(true);
            if (tmps != null)
            {
                for (int i = 0; i < tmps.Length; i++)
                {
                    TextMeshProUGUI tmp = tmps[i];
                    if (tmp != null) tmp.text = NewLabel;
                }
            }

            Text[] legacy = root.GetComponentsInChildren<Text>(true);
            if (legacy != null)
            {
                for (int i = 0; i < legacy.Length; i++)
                {
                    Text text = legacy[i];
                    if (text != null) text.text = NewLabel;
                }
            }
        }

        /// <summary>
        /// Only labels that contain OldLabel are changed, and a failure in one label type does not
        /// stop the other type from being processed.
        /// </summary>
        private static void ReplaceLabelsInTree(GameObject root)
        {
            if (root == null) return;
            try
            {
                TextMeshProUGUI[] tmps = root.GetComponentsInChildren<TextMeshProUGUI>(true);
                if (tmps != null)
                {
                    for (int i = 0; i < tmps.Length; i++)
                    {
                        TextMeshProUGUI tmp = tmps[i];
                        if (tmp == null || string.IsNullOrEmpty(tmp.text)) continue;
                        if (tmp.text.IndexOf(OldLabel, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        tmp.text = ReplaceCaseInsensitive(tmp.text, OldLabel, NewLabel);
                    }
                }
            } catch { }
            try
            {
                Text[] texts = root.GetComponentsInChildren<Text>(true);
                if (texts != null)
                {
                    for (int i = 0; i < texts.Length; i++)
                    {
                        Text text = texts[i];
                        if (text == null || string.IsNullOrEmpty(text.text)) continue;
                        if (text.text.IndexOf(OldLabel, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        text.text = ReplaceCaseInsensitive(text.text, OldLabel, NewLabel);
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Replaces only the first case-insensitive match and leaves the rest of the text as it is.
        /// For example, "HEROIN heroin" becomes "Escorts heroin".
        /// </summary>
        private static string ReplaceCaseInsensitive(string input, string search, string replacement)
        {
            int idx = input.IndexOf(search, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return input;
            return input.Substring(0, idx) + replacement + input.Substring(idx + search.Length);
        }

        [HarmonyPatch(typeof(ProductEntry), nameof(ProductEntry.Initialize))]
        internal static class Patch_ProductEntry_Initialize_EscortsSection
        {
            /// <summary>
            /// Runs after Initialize, so an entry created later than Start is moved as soon as it
            /// has its definition. The definition argument is checked here, and the entry's
            /// Definition is checked again inside MoveVisibleEscortEntry.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(ProductEntry __instance, ProductDefinition definition)
            {
                try
                {
                    if (__instance == null || definition == null) return;
                    if (!EscortProductRegistry.IsEscortProduct(definition)) return;
                    Patch_ProductManagerApp_Start.MoveVisibleEscortEntry(__instance);
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("ProductEntry.Initialize escort section failed: " + ex.Message);
                }
            }
        }
    }
}
