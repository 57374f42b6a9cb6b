/*
 * Fills a ListView with store entries for a GemPackagesControl.Mode and passes the selected entry
 * on through onObjectSelected. RefreshItems clears the list, gathers entries for the mode, orders
 * them by priority and adds them. Selection events from the list are forwarded with
 * ListView.SelectedObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
public class GemPackageItemsControl : Control
{
    public ListView listView;
    public Action<object> onObjectSelected;

    protected override void Start()
    {
        base.Start();
        listView.onObjectSelected += OnObjectSelected;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        listView.onObjectSelected -= OnObjectSelected;
    }

    public void RefreshItems(GemPackagesControl.Mode mode)
    {
        // Clears the list first, so repeated refreshes replace the entries instead of adding to
        // them.
        listView.DeleteAll();

        var items = new List<object>();
        switch (mode)
        {
            case GemPackagesControl.Mode.All:
                // In All mode the free entry appears only for users who have never bought gems. In
                // Free mode only the ad-network check applies.
                if (Game.instance.adNetworksManager.isEnabled && !Game.instance.user.HasBoughtGems)
                {
                    items.Add(new FreePackageData(FreePackageData.Type.Tapjoy, 1, 5000));
                }
                // Starter packages that are consumed or expired are left out, both here and in
                // Packs mode.
                items.AddRange(Game.instance.data.starterPackages.Select(x => x.Value).Where(x => !x.hasBeenConsumed && !x.isExpired));
                items.AddRange(Game.instance.data.gemPackages.Select(x => x.Value));
                break;
            case GemPackagesControl.Mode.Gems:
                items.AddRange(Game.instance.data.gemPackages.Select(x => x.Value));
                break;
            case GemPackagesControl.Mode.Packs:
                items.AddRange(Game.instance.data.starterPackages.Select(x => x.Value).Where(x => !x.hasBeenConsumed && !x.isExpired));
                break;
            case GemPackagesControl.Mode.Free:
                if (Game.instance.adNetworksManager.isEnabled)
                {
                    items.Add(new FreePackageData(FreePackageData.Type.Tapjoy, 1, 5000));
                }
                break;
        }

        // Orders starter and gem packages together by ascending priority. For example, a starter
        // package with priority 3 comes after a gem package with priority 1. Any other entry type
        // compares equal to everything, so this comparer does not fix where it ends up.
        items.Sort((x, y) =>
        {
            var x1 = x as StarterPackageData;
            var y1 = y as StarterPackageData;
            var x2 = x as GemPackageData;
            var y2 = y as GemPackageData;
            if (x1 != null && y1 != null) return x1.priority.CompareTo(y1.priority);
            if (x1 != null && y2 != null) return x1.priority.CompareTo(y2.priority);
            if (x2 != null && y1 != null) return x2.priority.CompareTo(y1.priority);
            if (x2 != null && y2 != null) return x2.priority.CompareTo(y2.priority);
            return 0;
        });

        foreach (var item in items)
        {
            listView.AddItem(item);
        }
    }

    private void OnObjectSelected()
    {
        Utils.Fire(onObjectSelected, listView.SelectedObject);
    }
}
}
