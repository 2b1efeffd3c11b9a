// Products: the phone's Product Manager app (`products`: its sections and rows), a product's price typed into
// the detail panel (`price PRODUCT N`) and its listed toggle (`list PRODUCT on|off`).
using ScheduleOne;
using ScheduleOne.DevUtilities;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Product;
using ScheduleOne.UI.Phone.ProductManagerApp;
using TMPro;

namespace BigPimpinHost;

public partial class HostSession
{
    private void RegisterProducts()
    {
        // The player's first product, discovered from the start.
        MainSceneBuilder.Extras.Add(() => NetworkSingleton<ProductManager>.Instance.DiscoverProduct("ogkush"));
        Register("products", a =>
        {
            var app = PlayerSingleton<ProductManagerApp>.Instance;
            foreach (var section in app.ProductTypeContainers.Where(c => c != null && c.Enteries != null))
            {
                var title = section.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => !t.transform.IsChildOf(section.Enteries));
                var rows = section.Enteries.GetComponentsInChildren<ProductEntry>(true).Where(e => e != null && e.Definition != null).ToList();
                Print($"section {title?.text ?? section.DrugType.ToString()}" + (rows.Count == 0 ? ": none" : ""));
                foreach (var row in rows)
                    Print($"  {row.Definition.Name} ({row.Definition.ID}) ${NetworkSingleton<ProductManager>.Instance.GetPrice(row.Definition):0.##}"
                        + $" listed {(ProductManager.ListedProducts.Contains(row.Definition) ? "on" : "off")} icon {(row.Icon != null && row.Icon.sprite != null ? "set" : "none")}");
            }
        });
        Register("price", a =>
        {
            // The player selects the product in the app and types the price into the detail panel's field.
            var panel = SelectProduct(a[0]);
            panel.ValueLabel.text = a[1];
            panel.ValueLabel.onEndEdit.Invoke(panel.ValueLabel.text);
            Print($"price {panel.ActiveProduct.ID} ${NetworkSingleton<ProductManager>.Instance.GetPrice(panel.ActiveProduct):0.##}");
        });
        Register("list", a =>
        {
            var panel = SelectProduct(a[0]);
            if (panel.IsListedDisplayed != (a[1] == "on")) panel.ListingToggled();
            Print($"listed {panel.ActiveProduct.ID} {(ProductManager.ListedProducts.Contains(panel.ActiveProduct) ? "on" : "off")}");
        });
    }

    private static ProductAppDetailPanel SelectProduct(string id)
    {
        var def = Registry.GetItem(id) as ProductDefinition ?? throw new ArgumentException("no product " + id);
        var app = PlayerSingleton<ProductManagerApp>.Instance;
        app.SelectProduct(def);
        return app.DetailPanel;
    }
}
