// Stand-in for the game's and BepInEx's part of a run: loads the plug-ins like the chainloader, builds a small level and
// drives the players through their input actions, one script command at a time. Tests reuse it through Host.Start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using WeaponFramework;

namespace Example
{
    public class Host
    {
        private static Host instance;

        public Controller P1, P2, P3, P4;

        // The level's players, P1 first; those not in the level are null.
        private Controller[] Players => new[] { P1, P2, P3, P4 };

        // Every plug-in log line since the last Log.Clear().
        public List<string> Log = new List<string>();

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly FieldInfo bulletsLeft = typeof(Fighting).GetField("bulletsLeft", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private Host() { }

        // Once per process: the game's assets, the BepInEx folder, the plug-ins in chainloader order, then frames until
        // WeaponFramework's registry is Ready. A second call returns the same host.
        public static Host Start(string bepInExRoot)
        {
            if (instance != null) return instance;
            Host host = new Host();
            instance = host;
            ManualLogSource.Lines += line => host.Log.Add(line);

            Weapons.BuildVanilla();
            BepInEx.Paths.SetRoot(bepInExRoot);
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Arsenal"));

            // The game's UI selection lives across levels.
            GameObject ui = new GameObject("EventSystem");
            UnityEngine.Object.DontDestroyOnLoad(ui);
            ui.AddComponent<EventSystem>();

            bool ready = false;
            Chainloader.Load(typeof(WeaponFramework.Plugin));
            WeaponRegistry.Ready += () => ready = true;
            Chainloader.Load(typeof(RoundModifiers.Plugin));
            Chainloader.Load(typeof(MenuOverhaul.Plugin));
            Chainloader.Load(typeof(Arsenal.Plugin));
            for (int i = 0; i < 100 && !ready; i++) Frames.Step();
            if (!ready) Console.WriteLine("error: the weapon registry never became ready");
            return host;
        }

        // One line per registered weapon: index, id, name.
        public List<string> WeaponList()
        {
            List<string> lines = new List<string>();
            foreach (WeaponInfo w in WeaponRegistry.All)
                lines.Add(w.Index + " " + w.Id + " " + NameOf(w.Index));
            return lines;
        }

        // A fresh level: the old scene is unloaded, then a camera, a floor, a wall, a ledge, a breakable, a crate and
        // 2 to 4 players.
        public void NewLevel(int players = 2)
        {
            if (players < 2 || players > 4) throw new HostError("a level holds 2 to 4 players");
            SceneManager.LoadScene("Level");
            P1 = P2 = P3 = P4 = null;

            GameObject camGo = new GameObject("Main Camera");
            camGo.tag = "MainCamera";
            Camera cam = camGo.AddComponent<Camera>();
            cam.orthographic = true;
            cam.orthographicSize = 8f;
            camGo.transform.position = new Vector3(-10f, 5f, 0f);
            camGo.transform.rotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
            // The game's pause menu, part of every level.
            new GameObject("PauseManager").AddComponent<PauseManager>();

            Block("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(2f, 1f, 30f));
            Block("Wall", new Vector3(0f, 7f, 12.5f), new Vector3(2f, 14f, 1f));
            // A ledge up and to the left, out of the players' line: more surfaces for portals (PORTAL STORM wants 8 spots).
            Block("Ledge", new Vector3(0f, 5f, -9f), new Vector3(2f, 0.5f, 4f));
            // The game's breakable scenery, on the floor past the ledge: off the line between P1 and P2.
            Block("Breakable", new Vector3(0f, 1f, -12f), new Vector3(1f, 2f, 1f)).AddComponent<DestructibleObject>();

            GameObject cratePrefab = GameCrate();
            if (cratePrefab != null)
            {
                GameObject crate = UnityEngine.Object.Instantiate(cratePrefab, new Vector3(0f, 0.5f, 7f), Quaternion.identity);
                crate.name = cratePrefab.name;
            }
            else Console.WriteLine("error: the game has no crate prefab");

            ControllerHandler handler = ControllerHandler.Instance;
            if (handler == null) handler = new GameObject("ControllerHandler").AddComponent<ControllerHandler>();
            P1 = handler.SpawnPlayer(0, new Vector3(0f, 0f, -3f), true);
            P2 = handler.SpawnPlayer(1, new Vector3(0f, 0f, 3f), false);
            // P3 behind P2, before the crate; P4 left of P1, before the breakable.
            if (players > 2) P3 = handler.SpawnPlayer(2, new Vector3(0f, 0f, 6f), false);
            if (players > 3) P4 = handler.SpawnPlayer(3, new Vector3(0f, 0f, -6.5f), true);
            foreach (Controller c in Players)
                if (c != null && c.PlayerActions == null) c.PlayerActions = new PlayerActions();
            GameManager.inFight = true;
            GameManager.stillInMenu = false;
            Frames.Step();
        }

        // A static, visible box of scenery.
        private static GameObject Block(string name, Vector3 centre, Vector3 size)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.position = centre;
            go.transform.localScale = size;
            return go;
        }

        // The game's crate prefab: a scene-less object named CRATE or Crate with a body and a box collider.
        private static GameObject GameCrate()
        {
            if (GameManager.CratePrefab != null) return GameManager.CratePrefab;
            GameObject fallback = null;
            foreach (GameObject o in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (o.scene.IsValid() || o.GetComponent<Rigidbody>() == null || o.GetComponent<BoxCollider>() == null) continue;
                if (o.name == "CRATE") return o;
                if (o.name == "Crate" && fallback == null) fallback = o;
            }
            return fallback;
        }

        // Runs one script line and returns what it prints (errors as one "error: ..." line).
        public string Run(string command)
        {
            string[] a = (command ?? "").Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return "";
            try
            {
                switch (a[0].ToLowerInvariant())
                {
                    case "give": Need(a, 3); return Give(Player(a[1]), Weapon(a[2]));
                    case "aim": Need(a, 4); return Aim(Player(a[1]), Num(a[2]), Num(a[3]));
                    case "move": Need(a, 4); return Move(Player(a[1]), Num(a[2]), Num(a[3]));
                    case "jump": Need(a, 2); return Press(Player(a[1]), "Jump", 0f);
                    case "attack": Need(a, 2); return ButtonCommand(a, "Attack");
                    case "block": Need(a, 2); return ButtonCommand(a, "Block");
                    case "throw": Need(a, 2); return Press(Player(a[1]), "Throw", 0f);
                    case "drop": Need(a, 2); return Drop(Player(a[1]));
                    case "pickup": Need(a, 4); return Pickup(Weapon(a[1]), Num(a[2]), Num(a[3]));
                    case "wait": Need(a, 2); return Wait(Num(a[1]));
                    case "round":
                        Need(a, 2);
                        if (a[1] == "start") return a.Length > 2 ? RoundStart(a[2]) : RoundStart();
                        if (a[1] == "end") return RoundEnd();
                        throw new HostError("round start [modifierId] or round end");
                    case "preview": Need(a, 2); return Preview(Weapon(a[1]));
                    case "unload": return Unload();
                    case "level": NewLevel(a.Length > 1 ? (int)Num(a[1]) : 2); return "level built";
                    case "state": return State();
                    default: throw new HostError("unknown command " + a[0]);
                }
            }
            catch (HostError e) { return "error: " + e.Message; }
            catch (Exception e) { return "error: " + command + " failed: " + e.GetType().Name + ": " + e.Message; }
        }

        private sealed class HostError : Exception { public HostError(string m) : base(m) { } }

        private static void Need(string[] a, int n)
        {
            if (a.Length < n) throw new HostError(a[0] + " needs " + (n - 1) + " argument(s)");
        }

        private static float Num(string s)
        {
            float f;
            if (!float.TryParse(s, NumberStyles.Float, Inv, out f)) throw new HostError("not a number: " + s);
            return f;
        }

        // "attack P1 down" / "attack P1 up" press the button or let it go, a frame each; otherwise Press for Hold's time.
        private string ButtonCommand(string[] a, string button)
        {
            Controller c = Player(a[1]);
            if (a.Length != 3 || (a[2] != "down" && a[2] != "up")) return Press(c, button, Hold(a));
            Button(c, button).IsPressed = a[2] == "down";
            Frames.Step();
            return "";
        }

        // "attack P1 hold 1.5" -> 1.5; "attack P1" -> 0 (one frame).
        private static float Hold(string[] a)
        {
            if (a.Length == 2) return 0f;
            if (a.Length == 4 && a[2] == "hold") return Num(a[3]);
            throw new HostError(a[0] + " P1, " + a[0] + " P1 hold <seconds>, " + a[0] + " P1 down or " + a[0] + " P1 up");
        }

        public Controller Player(string name)
        {
            int n = Array.IndexOf(new[] { "P1", "P2", "P3", "P4" }, name.ToUpperInvariant());
            if (n < 0) throw new HostError("unknown player " + name);
            Controller c = Players[n];
            if (c == null) throw new HostError("no player " + name + " in the level");
            return c;
        }

        // A weapon index from a registry id, a vanilla name or a game index.
        public int Weapon(string id)
        {
            WeaponInfo info = WeaponRegistry.Get(id);
            if (info != null) return info.Index;
            int n;
            if (int.TryParse(id, NumberStyles.Integer, Inv, out n) && n >= 0 && n < Weapons.Held.Count) return n;
            for (int i = 0; i < Weapons.Held.Count; i++)
                if (string.Equals(NameOf(i), id, StringComparison.OrdinalIgnoreCase)) return i;
            throw new HostError("unknown weapon " + id);
        }

        // The weapon's id (registry id, else its vanilla name).
        public static string IdOf(int index)
        {
            WeaponInfo info = WeaponRegistry.GetByIndex(index);
            return info != null ? info.Id : NameOf(index);
        }

        // The held prefab's name without its "<index> " prefix.
        public static string NameOf(int index)
        {
            if (index < 0 || index >= Weapons.Held.Count || Weapons.Held[index] == null) return "?";
            string n = Weapons.Held[index].name;
            int sp = n.IndexOf(' ');
            return sp > 0 && int.TryParse(n.Substring(0, sp), out _) ? n.Substring(sp + 1) : n;
        }

        private static GameObject PickupPrefab(int index)
        {
            WeaponInfo info = WeaponRegistry.GetByIndex(index);
            if (info != null && info.PickupPrefab != null) return info.PickupPrefab;
            return index < Weapons.Pickups.Count ? Weapons.Pickups[index] : null;
        }

        private static Transform Hand(Controller c)
        {
            foreach (Transform t in c.GetComponentsInChildren<Transform>(true))
                if (t.name == "HandRight") return t;
            return c.transform;
        }

        private static Vector3 Centre(Controller c)
        {
            Torso torso = c.GetComponentInChildren<Torso>();
            return torso != null ? torso.transform.position : c.transform.position;
        }

        // The game's way: a pickup lies at the hand, the empty hand touches it and Fighting.PickUpWeapon takes it.
        // A weapon already held is removed first (Dissarm). If the touch does not take it in a frame, the host makes
        // the game's call itself.
        public string Give(Controller c, int index)
        {
            Fighting f = c.GetComponent<Fighting>();
            if (f.weapon != null) { f.Dissarm(); Frames.Step(); }
            GameObject prefab = PickupPrefab(index);
            if (prefab == null) throw new HostError("weapon " + index + " has no pickup");
            GameObject pickup = UnityEngine.Object.Instantiate(prefab, Hand(c).position, Quaternion.identity);
            pickup.name = prefab.name;
            Frames.Step();
            if (f.weapon == null && pickup != null) { f.PickUpWeapon(index, pickup); Frames.Step(); }
            return Who(c) + " holds " + WeaponLabel(f);
        }

        public string Aim(Controller c, float y, float z)
        {
            c.PlayerActions.Aim.Y = y;
            c.PlayerActions.Aim.X = z;
            Frames.Step();
            return "";
        }

        public string Move(Controller c, float x, float seconds)
        {
            c.PlayerActions.Movement.X = x;
            Frames.Run(seconds);
            c.PlayerActions.Movement.X = 0f;
            Frames.Step();
            return "";
        }

        // Presses a button for one frame (seconds 0) or holds it that long, then releases it for a frame.
        public string Press(Controller c, string button, float seconds)
        {
            PlayerAction action = Button(c, button);
            action.IsPressed = true;
            if (seconds > 0f) Frames.Run(seconds); else Frames.Step();
            action.IsPressed = false;
            Frames.Step();
            return "";
        }

        private static PlayerAction Button(Controller c, string name)
        {
            PlayerActions p = c.PlayerActions;
            switch (name)
            {
                case "Attack": return p.Attack;
                case "Block": return p.Block;
                case "Throw": return p.Throw;
                default: return p.Jump;
            }
        }

        public string Drop(Controller c)
        {
            Fighting f = c.GetComponent<Fighting>();
            if (f.weapon == null) return Who(c) + " holds nothing";
            f.DropWeapon();
            Frames.Step();
            return "";
        }

        public string Pickup(int index, float y, float z)
        {
            GameObject prefab = PickupPrefab(index);
            if (prefab == null) throw new HostError("weapon " + index + " has no pickup");
            GameObject go = UnityEngine.Object.Instantiate(prefab, new Vector3(0f, y, z), Quaternion.identity);
            go.name = prefab.name;
            Frames.Step();
            return "pickup " + IdOf(index) + " at " + V(go != null ? go.transform.position : new Vector3(0f, y, z));
        }

        public string Wait(float seconds)
        {
            Frames.Run(seconds);
            return "";
        }

        public string RoundStart(string modifierId)
        {
            if (!RoundModifiers.Modifier.All.Any(m => m.Id == modifierId)) throw new HostError("unknown modifier " + modifierId);
            RoundModifiers.Plugin.StartRound(modifierId);
            Frames.Step();
            bool on = RoundModifiers.Plugin.Active.Any(m => m.Id == modifierId);
            return "round started, " + modifierId + (on ? " on" : " not usable");
        }

        // A round with no modifier named: those set to Always are on (and maybe one set to Random).
        public string RoundStart()
        {
            RoundModifiers.Plugin.StartRound();
            Frames.Step();
            List<string> on = RoundModifiers.Plugin.Active.Select(m => m.Id).ToList();
            return "round started, " + (on.Count > 0 ? string.Join(", ", on) + " on" : "no modifier on");
        }

        public string RoundEnd()
        {
            RoundModifiers.Plugin.EndRound();
            Frames.Step();
            return "round ended";
        }

        // The menu plug-in previews the held model; after a few frames the copy's parts are listed.
        public string Preview(int index)
        {
            MenuOverhaul.ModelView view = MenuOverhaul.Plugin.ShowWeapon(Weapons.Held[index]);
            if (view == null) return "error: no preview pane";
            Frames.Run(0.1f);
            StringBuilder sb = new StringBuilder("preview " + IdOf(index) + ": spin y=" + view.spin.localEulerAngles.y.ToString("0.0", Inv));
            if (view.model != null)
            {
                sb.Append(" parts=");
                List<string> parts = new List<string>();
                foreach (Transform t in view.model.transform)
                    parts.Add(t.name + (t.gameObject.activeSelf ? "" : "(hidden)"));
                sb.Append(string.Join(",", parts));
            }
            return sb.ToString();
        }

        public string Unload()
        {
            SceneManager.LoadScene("Empty");
            P1 = P2 = P3 = P4 = null;
            GameManager.inFight = false;
            Frames.Step();
            return "level unloaded";
        }

        public string State()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Controller c in Players)
            {
                if (c == null) continue;
                Fighting f = c.GetComponent<Fighting>();
                HealthHandler h = c.GetComponent<HealthHandler>();
                CharacterInformation ci = c.GetComponent<CharacterInformation>();
                sb.Append(Who(c)).Append(" health=").Append(h.health.ToString("0.#", Inv))
                  .Append(ci != null && ci.isDead ? " dead" : " alive")
                  .Append(" pos=").Append(V(Centre(c)))
                  .Append(" weapon=").Append(WeaponLabel(f));
                // Ammo is shown for weapons that count shots.
                int ammo = f.weapon != null && bulletsLeft != null ? (int)bulletsLeft.GetValue(f) : 0;
                if (f.weapon != null && (ammo > 0 || f.weapon.shotsBeforeReload > 0)) sb.Append(" ammo=").Append(ammo);
                sb.AppendLine();
            }
            sb.Append("objects: ").Append(string.Join(", ", LevelObjects()));
            return sb.ToString();
        }

        // Names of the level's root objects (not the plug-ins' kept objects).
        public List<string> LevelObjects()
        {
            return SceneManager.GetActiveScene().GetRootGameObjects().Where(g => g != null).Select(g => g.name).ToList();
        }

        private string Who(Controller c)
        {
            int n = Array.IndexOf(Players, c);
            return n >= 0 ? "P" + (n + 1) : "Player" + (c.playerID + 1);
        }

        private static string WeaponLabel(Fighting f)
        {
            if (f == null || f.weapon == null) return "none";
            return IdOf(f.weapon.transform.GetSiblingIndex());
        }

        private static string V(Vector3 v)
        {
            return "(" + v.x.ToString("0.00", Inv) + "," + v.y.ToString("0.00", Inv) + "," + v.z.ToString("0.00", Inv) + ")";
        }
    }
}
