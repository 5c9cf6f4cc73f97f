/*
 * Contains two static helpers: BetaExpiry, which gates startup against a fixed UTC cutoff, and
 * Json, which wraps one shared JavaScriptSerializer. Json's lenient accessors return null for
 * anything missing, and Text returns "". Its validators check saved chains, protected ships and
 * the hangar snapshot. Each validator throws an exception with a French message at the first rule
 * broken. ValidateSnapshot checks the inventory, then runs ValidatePlans when plans are present,
 * and always runs ValidateKeptShips against those plans.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TORTELIN
{
    public static class BetaExpiry
    {
        public static readonly DateTime EndUtc =
            new DateTime(2026, 10, 29, 23, 0, 0, DateTimeKind.Utc);

        public const string Message =
            "Cette version bêta TORTELIN Hangar CCU a expiré le 29 octobre 2026.\n" +
            "Contactez Skyward88 sur Discord pour obtenir la nouvelle version.\n\n" +
            "Votre hangar et vos chaînes enregistrées sont conservés sur ce PC.";

        public static bool IsExpired(DateTime utcNow)
        {
            // ToUniversalTime converts local times and leaves UTC times unchanged. The cutoff
            // instant itself already counts as expired, because the comparison is >=.
            return utcNow.ToUniversalTime() >= EndUtc;
        }

        public static bool AllowStart()
        {
            // When expired, a message box is shown and false is returned, so the caller can stop
            // startup.
            if (!IsExpired(DateTime.UtcNow)) return true;
            MessageBox.Show(Message, "Bêta TORTELIN terminée",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
    }
    public static class Json
    {
        /// <summary>
        /// The limits are 33,554,432 characters of JSON and a nesting depth of 120. This single
        /// instance is used by every Json member.
        /// </summary>
        public static readonly JavaScriptSerializer Codec = new JavaScriptSerializer
        {
            MaxJsonLength = 32 * 1024 * 1024,
            RecursionLimit = 120
        };
        /// <summary>
        /// Any other object (such as an anonymous result) is read as its JSON form. Strings,
        /// values and lists give null.
        /// </summary>
        public static Dictionary<string, object> Map(object value)
        {
            // Dictionaries are returned as they are. Strings, numbers, booleans and lists give
            // null through the failed cast. Any other object is serialized and parsed back into a
            // new dictionary.
            if (value == null || value is Dictionary<string, object> || value is string || value is ValueType || value is IEnumerable)
                return value as Dictionary<string, object>;
            return Parse(Encode(value));
        }
        /// <summary>
        /// A dotted key such as "progress.phase" is read level by level when no key has that
        /// literal name.
        /// </summary>
        public static object Get(object value, string key)
        {
            var map = Map(value);
            // Example: "progress.phase" becomes Get(Get(map, "progress"), "phase"). A key such as
            // "a.b.c" splits at the first dot and recurses on "b.c". A key beginning with a dot is
            // never split.
            if (map != null && !map.ContainsKey(key) && key.IndexOf('.') > 0)
                return Get(Get(map, key.Substring(0, key.IndexOf('.'))), key.Substring(key.IndexOf('.') + 1));
            return map != null && map.ContainsKey(key) ? map[key] : null;
        }
        public static string Text(object value, string key)
        {
            // Convert.ToString turns null into "", so a missing key reads as an empty string. A
            // bool reads as "True" or "False".
            return Convert.ToString(Get(value, key));
        }
        public static Dictionary<string, object> Parse(string value)
        {
            // A top-level array deserializes to object[], which Map turns into null, so only a
            // JSON object passes.
            var result = Map(Codec.DeserializeObject(value));
            if (result == null) throw new Exception("Données JSON non reconnues.");
            return result;
        }
        public static string Encode(object value) { return Codec.Serialize(value); }
        /// <summary>
        /// The value as a quoted JavaScript string literal.
        /// </summary>
        public static string String(string value) { return Encode(value); }
        /// <summary>
        /// As in JavaScript: missing, null, false, "" and 0 are false.
        /// </summary>
        public static bool Truthy(object value, string key)
        {
            var item = Get(value, key);
            // The string "0" is true because it is not empty, while the number 0 is false.
            // Dictionaries and lists are true.
            return item is bool ? (bool)item : item is string ? ((string)item).Length > 0 : item is IConvertible ? Convert.ToDecimal(item) != 0 : item != null;
        }
        /// <summary>
        /// Unlike Parse, any JSON value is accepted at the top level; a top-level array is given
        /// as a List of its items.
        /// </summary>
        public static object ParseLoose(string value)
        {
            var result = Codec.DeserializeObject(value);
            return result is object[] ? new List<object>((object[])result) : result;
        }
        public static List<Dictionary<string, object>> ListDict(object value)
        {
            // Each item goes through Map, so items that are not objects become null entries. A
            // null value makes the Cast call throw.
            return ((IEnumerable)value).Cast<object>().Select(Map).ToList();
        }
        /// <summary>
        /// The item at that index of an array or list, or null.
        /// </summary>
        public static object Get(object value, int index)
        {
            var list = value as IList;
            // Any value that is not a list, and any index at or past the end, gives null.
            return list != null && index < list.Count ? list[index] : null;
        }
        public static long Now()
        {
            // Returns milliseconds since the Unix epoch in UTC.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }
        public static object[] Array(object value)
        {
            // Only object[], which the serializer produces for JSON arrays, is accepted. A List,
            // such as one from ParseLoose, gives null.
            return value as object[];
        }
        public static void ValidatePlans(object value)
        {
            var plans = Array(value);
            // Up to 500 plans are allowed. The sets below are shared by all of them, so plan ids,
            // started ship ids and step ids must be unique across the whole list.
            if (plans == null || plans.Length > 500)
                throw new Exception("Liste de chaînes invalide.");
            var planIds = new HashSet<string>();
            var ships = new HashSet<string>();
            var reservations = new HashSet<string>();
            foreach (var plan in plans)
            {
                if (Get(plan, "lockedStart") != null &&
                    !(Get(plan, "lockedStart") is bool))
                    throw new Exception("Verrou invalide.");
                var shipValue = Get(plan, "ship");
                var steps = Array(Get(plan, "steps"));
                bool plannedStart = Get(plan, "plannedStart") is bool &&
                    (bool)Get(plan, "plannedStart");
                // A plan needs a unique id, a name of 1 to 1000 characters, a target, and a ship
                // with an id and a name. Plans that are not plannedStart must each use a different
                // ship. Steps must be an array of at most 100. Completed must be an integer from 0
                // to the step count.
                if (Text(plan, "id").Length == 0 || !planIds.Add(Text(plan, "id")) ||
                    Text(plan, "name").Length == 0 || Text(plan, "name").Length > 1000 ||
                    Text(plan, "target").Length == 0 ||
                    Text(shipValue, "id").Length == 0 || Text(shipValue, "name").Length == 0 ||
                    (!plannedStart && !ships.Add(Text(shipValue, "id"))) ||
                    steps == null || steps.Length > 100 ||
                    !int.TryParse(Text(plan, "completed"), out var completed) ||
                    completed < 0 || completed > steps.Length)
                    throw new Exception("Chaîne enregistrée invalide ou exemplaire déjà réservé.");
                if (Get(plan, "completionBeforeFinish") != null &&
                    (!int.TryParse(Text(plan, "completionBeforeFinish"), out var before) ||
                     before < 0 || before > steps.Length))
                    throw new Exception("Avancement sauvegarde invalide.");
                int confirmedSteps = 0;
                if (plannedStart && completed > 0)
                    throw new Exception("Associe le vaisseau avant de valider une etape.");
                foreach (var step in steps)
                {
                    if (Get(step, "locked") != null &&
                        !(Get(step, "locked") is bool))
                        throw new Exception("Verrou invalide.");
                    bool missing = Get(step, "missing") is bool &&
                        (bool)Get(step, "missing");
                    if (Get(step, "missing") != null && !(Get(step, "missing") is bool))
                        throw new Exception("Etat du CCU invalide.");
                    // A missing step must have an id starting with "gap:" and sit at or after the
                    // completed count. Example: with completed = 2, a missing step at index 1
                    // throws, and one at index 2 passes.
                    if (missing && (!Text(step, "id").StartsWith("gap:") ||
                                    confirmedSteps < completed))
                        throw new Exception("Une liaison a acquerir ne peut pas etre reussie.");
                    if (!missing && Text(step, "id").StartsWith("gap:"))
                        throw new Exception("Liaison manquante invalide.");
                    confirmedSteps++;
                    var from = Array(Get(step, "from"));
                    var to = Array(Get(step, "to"));
                    // Missing gap steps are exempt from the unique step-id check. Every step needs
                    // exactly one "from" entry and one "to" entry, each with a name.
                    if (Text(step, "id").Length == 0 ||
                        (!missing && !reservations.Add(Text(step, "id"))) ||
                        from == null || from.Length != 1 ||
                        to == null || to.Length != 1 ||
                        Text(from[0], "name").Length == 0 ||
                        Text(to[0], "name").Length == 0)
                        throw new Exception("Étape ou réservation invalide.");
                }
            }
        }
        public static void ValidateKeptShips(object value, object projects)
        {
            // A null list means no ships are protected. Otherwise up to 50,000 distinct non-empty
            // ids of at most 1000 characters are allowed.
            if (value == null) return;
            var values = Array(value);
            var ids = new HashSet<string>();
            if (values == null || values.Length > 50000)
                throw new Exception("Liste des vaisseaux a conserver invalide.");
            foreach (var item in values)
            {
                var id = item as string;
                if (string.IsNullOrEmpty(id) || id.Length > 1000 || !ids.Add(id))
                    throw new Exception("Vaisseau a conserver invalide ou en double.");
            }
            var plans = Array(projects);
            if (plans == null) return;
            foreach (var plan in plans)
            {
                bool plannedStart = Get(plan, "plannedStart") is bool && (bool)Get(plan, "plannedStart");
                bool needsConnection = Get(plan, "needsConnection") is bool && (bool)Get(plan, "needsConnection");
                var steps = Array(Get(plan, "steps"));
                // An unreadable completed value stays 0, so any plan that has steps then counts as
                // unfinished.
                int.TryParse(Text(plan, "completed"), out var completed);
                // A protected ship conflicts with a plan that is not plannedStart and still needs
                // a connection or has steps left. Example: completed 3 of 4 steps on a protected
                // ship throws.
                if (!plannedStart && (needsConnection || (steps != null && completed < steps.Length)) &&
                    ids.Contains(Text(Get(plan, "ship"), "id")))
                    throw new Exception("Un vaisseau a conserver est engage dans une chaine. Libere-le du projet ou retire la protection.");
            }
        }
        public static void ValidateSnapshot(object value)
        {
            if (value == null) return;
            // Convert.ToString turns a numeric version 1 into "1", so both a number and the string
            // pass.
            if (Text(value, "schema") != "tortelin.hangar" ||
                Convert.ToString(Get(value, "schemaVersion")) != "1")
                throw new Exception("Format d'inventaire non reconnu.");
            var pledges = Array(Get(value, "pledges"));
            if (pledges == null || pledges.Length > 50000 ||
                Array(Get(value, "ships")) == null || Array(Get(value, "upgrades")) == null)
                throw new Exception("Inventaire incomplet.");
            var ids = new HashSet<string>();
            foreach (var pledge in pledges)
            {
                var id = Text(pledge, "id");
                // Each pledge needs a unique id of 1 to 200 characters, a title, and arrays for
                // ships, upgrades and warnings.
                if (id.Length == 0 || id.Length > 200 || !ids.Add(id) ||
                    Text(pledge, "title").Length == 0 ||
                    Array(Get(pledge, "ships")) == null ||
                    Array(Get(pledge, "upgrades")) == null ||
                    Array(Get(pledge, "warnings")) == null)
                    throw new Exception("Entrée d'inventaire invalide ou en double.");
            }
            if (Get(value, "plans") != null) ValidatePlans(Get(value, "plans"));
            // This runs even when plans are missing; then only the kept-ship list itself is
            // checked.
            ValidateKeptShips(Get(value, "keptShips"), Get(value, "plans"));
        }
    }
}
