/*
 * Chooses one UI language and returns short interface texts by key. Init reads the Language
 * preference and replaces "auto" or an empty value with the operating system's two-letter UI
 * language. If no table exists for the result, it uses English. Get tries the chosen table, then
 * English, then returns the key itself, so a missing text shows up as its key instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SmartStorage
{
    internal static class L10n
    {
        internal static void Init()
        {
            // A missing entry or null value counts as "auto"; trimming and lowercasing lets " DE "
            // select "de".
            string pref = Config.Language == null ? "auto" : (Config.Language.Value ?? "auto").Trim().ToLowerInvariant();
            if (pref == "auto" || pref.Length == 0)
            {
                // Example: a German system UI gives "de". The invariant culture's code "iv" has no
                // table and ends up as English.
                pref = CultureInfo.CurrentUICulture == null
                    ? "en"
                    : (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName ?? "en").ToLowerInvariant();
            }
            // Only the two-letter language code is used, so values like zh-cn map to zh.
            if (pref.Length > 2) pref = pref.Substring(0, 2);
            // A code with no table, such as "it", falls back to "en".
            _language = Strings.ContainsKey(pref) ? pref : "en";
            Log.Msg("[The Employees Know] UI language: " + _language);
        }

        /// <summary>
        /// Example: with _language "fr", Get("StorageHint") returns the French text. A key found
        /// only in English returns the English text, and a key found nowhere returns "StorageHint"
        /// unchanged.
        /// </summary>
        internal static string Get(string key)
        {
            Dictionary<string, string> map;
            string text;
            if (Strings.TryGetValue(_language, out map) && map.TryGetValue(key, out text)) return text;
            // Indexes "en" directly, so the table below must keep an "en" entry or this line
            // throws.
            if (!Strings["en"].TryGetValue(key, out text)) return key;
            return text;
        }

        /// <summary>
        /// Each language table holds the same four keys.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Strings = new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string>
            {
                ["StorageAllowed"] = "Employees: Allowed",
                ["StorageBlocked"] = "Employees: Blocked",
                ["StorageHint"] = "Click to let employees take items from this storage.",
                ["StorageAccessLabel"] = "Employees can take from this storage",
            },
            ["es"] = new Dictionary<string, string>
            {
                ["StorageAllowed"] = "Empleados: Permitido",
                ["StorageBlocked"] = "Empleados: Bloqueado",
                ["StorageHint"] = "Haz clic para permitir que los empleados tomen objetos de este almacén.",
                ["StorageAccessLabel"] = "Los empleados pueden tomar de este almacén",
            },
            ["fr"] = new Dictionary<string, string>
            {
                ["StorageAllowed"] = "Employés : autorisés",
                ["StorageBlocked"] = "Employés : bloqués",
                ["StorageHint"] = "Cliquez pour autoriser les employés à prendre des objets dans ce stockage.",
                ["StorageAccessLabel"] = "Les employés peuvent prendre dans ce stockage",
            },
            ["de"] = new Dictionary<string, string>
            {
                ["StorageAllowed"] = "Mitarbeiter: erlaubt",
                ["StorageBlocked"] = "Mitarbeiter: blockiert",
                ["StorageHint"] = "Klicken, damit Mitarbeiter Gegenstände aus diesem Lager entnehmen dürfen.",
                ["StorageAccessLabel"] = "Mitarbeiter dürfen aus diesem Lager entnehmen",
            },
            ["pt"] = new Dictionary<string, string>
            {
                ["StorageAllowed"] = "Funcionários: permitido",
                ["StorageBlocked"] = "Funcionários: bloqueado",
                ["StorageHint"] = "Clique para permitir que os funcionários retirem itens deste armazenamento.",
                ["StorageAccessLabel"] = "Os funcionários podem retirar deste armazenamento",
            },
            ["ru"] = new Dictionary<string, string>
            {
                ["StorageAllowed"] = "Сотрудники: разрешено",
                ["StorageBlocked"] = "Сотрудники: запрещено",
                ["StorageHint"] = "Нажмите, чтобы разрешить сотрудникам брать предметы из этого хранилища.",
                ["StorageAccessLabel"] = "Сотрудники могут брать предметы из этого хранилища",
            },
            ["zh"] = new Dictionary<string, string>
            {
                ["StorageAllowed"] = "员工：允许",
                ["StorageBlocked"] = "员工：禁止",
                ["StorageHint"] = "点击允许员工从此存储中取用物品。",
                ["StorageAccessLabel"] = "员工可以从此存储中取用物品",
            },
            ["ja"] = new Dictionary<string, string>
            {
                ["StorageAllowed"] = "従業員：許可",
                ["StorageBlocked"] = "従業員：禁止",
                ["StorageHint"] = "クリックして、従業員がこの収納からアイテムを取ることを許可します。",
                ["StorageAccessLabel"] = "従業員はこの収納からアイテムを取ることができます",
            },
        };

        /// <summary>
        /// Starts as "en", so Get returns English texts even before Init runs.
        /// </summary>
        private static string _language = "en";
    }
}
