/*
 * Keeps one VeriYonetimServisi per market name, matched ignoring case, with all access under one
 * lock. GetOrCreate builds an instance and calls Baslat on first use, and Stop calls Durdur and
 * removes one market or all of them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ideal.Services;

public static class VeriYonetimProvider
{
    private static readonly Dictionary<string, VeriYonetimServisi> _instances =
        new Dictionary<string, VeriYonetimServisi>(StringComparer.OrdinalIgnoreCase);

    private static readonly object _lock = new object();

    /// <summary>
    /// sistem is used only when an instance is created; later calls for the same market return the
    /// existing one and ignore it. A blank market becomes "IMKBH".
    /// </summary>
    public static VeriYonetimServisi GetOrCreate(object sistem, string market = "IMKBH")
    {
        lock (_lock)
        {
            market = string.IsNullOrWhiteSpace(market) ? "IMKBH" : market;

            VeriYonetimServisi inst;
            if (!_instances.TryGetValue(market, out inst) || inst == null)
            {
                // The dynamic cast picks the constructor overload at runtime from the actual type
                // of sistem.
                inst = new VeriYonetimServisi((dynamic)sistem);
                inst.Baslat(market);
                // The instance is stored only after Baslat returns, so if Baslat throws, nothing
                // is kept and the next call tries again.
                _instances[market] = inst;
            }

            return inst;
        }
    }

    public static void Stop(string market = null)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(market))
            {
                // A null or blank market stops every instance and then empties the map.
                foreach (var kv in _instances)
                    kv.Value?.Durdur();

                _instances.Clear();
                return;
            }

            VeriYonetimServisi inst;
            // An unknown market is ignored.
            if (_instances.TryGetValue(market, out inst) && inst != null)
            {
                inst.Durdur();
                _instances.Remove(market);
            }
        }
    }
}
