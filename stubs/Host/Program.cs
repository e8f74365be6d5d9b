// The start program, standing in for the game's host process (with BepInEx's loader, see Loader.cs): it loads the
// plug-in, builds the stand-in level and lets a person play it by typed commands, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host;

public static class Program
{
    private const string Help = "commands: items | spawn <item name or resource path> | grab | drop | look <pitch> <yaw> | "
        + "aim enemy <N> | aim player <NAME> | aim item | use | wait <seconds> | equip | unequip | key <KeyCode or Jump> | "
        + "place player <NAME> <x> <y> <z> | place enemy <N> <x> <y> <z> | tumble <NAME> on|off | hurt <NAME> <amount> | "
        + "multiplayer on|off | status | quit";

    // The plug-in's effects that status counts while they are alive, by their class names.
    private static readonly string[] Effects =
    {
        "Inferno", "FireArea", "IceWall", "LightningOrb", "LightningChain", "HealBeam", "HealArea",
        "Fireball", "Icicle", "RocketProjectile", "PlasmaBolt", "OrbShot", "FriendBubble",
    };

    private static Assembly plugin;

    public static void Main(string[] args)
    {
        string gameFolder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
        plugin = Loader.Load(gameFolder).GetType().Assembly;
        LevelGenerator.Generate();
        Console.WriteLine(Help);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            // Fed from a file or a pipe, the commands are echoed so that the output reads as a session.
            if (Console.IsInputRedirected) Console.WriteLine("> " + line.Trim());
            if (words[0] == "quit") return;
            try
            {
                Run(words);
            }
            catch (FormatException)
            {
                Console.WriteLine("a number was expected: " + line.Trim());
            }
            catch (Exception e)
            {
                // One failed command never ends the session.
                Console.WriteLine($"{line.Trim()} failed: {e.Message}");
            }
        }
    }

    private static void Run(string[] w)
    {
        PlayerAvatar me = PlayerAvatar.instance;
        Transform view = me.localCamera.GetOverrideTransform();
        string rest = string.Join(" ", w.Skip(1));
        switch (w[0])
        {
            case "items":
                foreach (Item item in StatsManager.instance.itemDictionary.Values)
                    Console.WriteLine($"{item.itemName}: price {item.value?.valueMin:0}-{item.value?.valueMax:0}; {item.description}");
                break;

            case "spawn":
                string path = ResourcePath(rest);
                if (path == null)
                {
                    Console.WriteLine("no such item or resource: " + rest);
                    break;
                }
                // On the crosshair, a step away, so that it is what `grab` takes next.
                Vector3 at = view.position + view.forward * 1.2f;
                GameObject spawned = PhotonNetwork.InstantiateRoomObject(path, at, Quaternion.LookRotation(Flat(view.forward)), 0, null);
                Console.WriteLine($"spawned {Name(spawned)} at {at}");
                break;

            case "grab":
                PhysGrabObject target = Loose().Where(g => Angle(view, g) < 60f).OrderBy(g => Angle(view, g)).FirstOrDefault();
                if (target == null)
                    Console.WriteLine("nothing to grab in front of you");
                else if (me.physGrabber.Grab(target))
                    Console.WriteLine("holding " + Name(target.gameObject));
                else
                    Console.WriteLine(Name(target.gameObject) + " cannot be grabbed now");
                break;

            case "drop":
                if (me.physGrabber.grabbedPhysGrabObject == null)
                {
                    Console.WriteLine("nothing held");
                    break;
                }
                Console.WriteLine("dropped " + Name(me.physGrabber.grabbedPhysGrabObject.gameObject));
                me.physGrabber.ReleaseObject(0, 0f);
                break;

            case "look" when w.Length == 3:
                // Unity's angles, as the plug-in reads them: a negative pitch looks up.
                Turn(view, Quaternion.Euler(Number(w[1]), Number(w[2]), 0f));
                break;

            case "aim":
                Vector3? point = AimPoint(w);
                if (point == null)
                {
                    Console.WriteLine("nothing to aim at: " + rest);
                    break;
                }
                Turn(view, Quaternion.LookRotation(point.Value - view.position));
                Vector3 angles = view.eulerAngles;
                Console.WriteLine($"looking at pitch {Signed(angles.x):0.#} yaw {Signed(angles.y):0.#}");
                break;

            case "use":
                // The held item's toggle flips now; the item acts on it in the next frames (wait).
                if (!me.physGrabber.UseHeldItem()) Console.WriteLine("nothing held to use");
                break;

            case "wait" when w.Length == 2:
                StandInEngine.Run(Number(w[1]));
                break;

            case "equip":
                PhysGrabObject held = me.physGrabber.grabbedPhysGrabObject;
                ItemEquippable equippable = held != null ? held.GetComponent<ItemEquippable>() : null;
                InventorySpot free = me.GetComponentsInChildren<InventorySpot>().FirstOrDefault(s => s.CurrentItem == null);
                if (equippable == null || free == null || !equippable.Equip(free))
                    Console.WriteLine(equippable == null ? "nothing held to equip" : "no free inventory spot");
                else
                    Console.WriteLine($"{Name(held.gameObject)} put away in {free.name}");
                break;

            case "unequip":
                InventorySpot taken = me.GetComponentsInChildren<InventorySpot>().FirstOrDefault(s => s.CurrentItem != null);
                if (taken == null)
                {
                    Console.WriteLine("nothing equipped");
                    break;
                }
                ItemEquippable stowed = taken.CurrentItem;
                stowed.Unequip();
                // Taken out of the inventory, an item is in the hand, as in the game.
                bool inHand = me.physGrabber.Grab(stowed.GetComponent<PhysGrabObject>());
                Console.WriteLine($"{Name(stowed.gameObject)} taken out" + (inHand ? " and held" : " (not held yet: grab it)"));
                break;

            case "key" when w.Length == 2:
                // Jump is the game's action on the space bar (InputManager reads it there).
                if (w[1].Equals("Jump", StringComparison.OrdinalIgnoreCase)) w[1] = nameof(KeyCode.Space);
                if (!Enum.TryParse(w[1], true, out KeyCode key))
                {
                    Console.WriteLine("no such key: " + w[1]);
                    break;
                }
                Input.Press(key);
                Console.WriteLine($"{key} held down during the next frame");
                break;

            case "place" when w.Length == 6:
                Transform who = w[1] == "player" ? Player(w[2])?.transform : w[1] == "enemy" ? Enemy(w[2])?.EnemyParent.transform : null;
                if (who == null)
                {
                    Console.WriteLine($"no {w[1]} {w[2]}");
                    break;
                }
                who.position = new Vector3(Number(w[3]), Number(w[4]), Number(w[5]));
                break;

            case "tumble" when w.Length == 3 && (w[2] == "on" || w[2] == "off"):
                PlayerAvatar tumbler = Player(w[1]);
                if (tumbler == null) Console.WriteLine("no player " + w[1]);
                else if (w[2] == "on") tumbler.tumble.TumbleStart();
                else tumbler.tumble.TumbleStop();
                break;

            case "hurt" when w.Length == 3:
                PlayerAvatar hurt = Player(w[1]);
                if (hurt == null) Console.WriteLine("no player " + w[1]);
                else hurt.playerHealth.HurtOther((int)Number(w[2]), hurt.transform.position, false, -1, false);
                break;

            case "multiplayer" when w.Length == 2 && (w[1] == "on" || w[1] == "off"):
                PhotonNetwork.InRoom = w[1] == "on";
                break;

            case "status":
                Status(me);
                break;

            default:
                Console.WriteLine("unknown command: " + string.Join(" ", w) + " (" + Help + ")");
                break;
        }
    }

    private static void Status(PlayerAvatar me)
    {
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            var states = new List<string> { $"health {p.playerHealth.health}/{p.playerHealth.maxHealth}" };
            if (p.deadSet) states.Add("dead");
            if (p.tumble != null && p.tumble.isTumbling) states.Add("tumbling");
            if (State("Burning", "IsBurning", p)) states.Add("burning");
            Console.WriteLine($"player {p.playerName}{(p == me ? " (you)" : "")} at {p.transform.position}: {string.Join(", ", states)}");
        }
        List<EnemyParent> enemies = EnemyDirector.instance.enemiesSpawned;
        for (int i = 0; i < enemies.Count; i++)
        {
            Enemy e = enemies[i].Enemy;
            var states = new List<string> { $"health {e.Health.health}" };
            // A dead enemy's object is switched off, so its timers stand still: only its death is news.
            if (e.Health.dead) states.Add("dead");
            else AddEnemyStates(e, states);
            Console.WriteLine($"enemy {i + 1} {enemies[i].enemyName} at {e.transform.position}: {string.Join(", ", states)}");
        }

        PhysGrabObject held = me.physGrabber.grabbedPhysGrabObject;
        ItemBattery battery = held != null ? held.GetComponent<ItemBattery>() : null;
        Console.WriteLine("held: " + (held == null ? "nothing" : Name(held.gameObject)
            + (battery == null ? "" : $", battery {Field(battery, "batteryLifeInt")}/{battery.batteryBars} bars")));

        // Every live component of the plug-in's effect types, counted by class name.
        var alive = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
            .Where(b => b.GetType().Assembly == plugin && Effects.Contains(b.GetType().Name))
            .GroupBy(b => b.GetType().Name)
            .Select(g => $"{g.Key} {g.Count()}")
            .ToList();
        Console.WriteLine("effects: " + (alive.Count == 0 ? "none" : string.Join(", ", alive)));
    }

    private static void AddEnemyStates(Enemy e, List<string> states)
    {
        if (e.Frozen) states.Add("frozen");
        if (e.StateStunned != null && e.StateStunned.stunned) states.Add($"stunned {e.StateStunned.stunTimer:0.0} s");
        if (State("EnemySlow", "IsSlowed", e)) states.Add("slowed");
        if (State("Burning", "IsBurning", e)) states.Add("burning");
        if (State("IceEncasement", "IsEncased", e)) states.Add("encased");
        if (State("IceWall", "Holds", e)) states.Add("held by an ice wall");
        if (State("FrostEffect", "IsOn", e)) states.Add("frosted");
    }

    // A state that the plug-in keeps itself, asked through its own static method (by reflection: the host knows the
    // plug-in only as the loaded assembly). A method the plug-in lacks reads as false.
    private static bool State(string type, string method, object target)
    {
        MethodInfo m = plugin.GetTypes().FirstOrDefault(t => t.Name == type)?
            .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == 1
                && x.GetParameters()[0].ParameterType.IsInstanceOfType(target));
        return m != null && (bool)m.Invoke(null, new[] { target });
    }

    // The game keeps some of its state in private fields, which the plug-in reads by name as well.
    private static object Field(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(owner);

    // An item by its name or its asset's name (as `items` lists them), else a resource path such as a valuable's.
    private static string ResourcePath(string name)
    {
        foreach (Item item in StatsManager.instance.itemDictionary.Values)
            if (item.prefab != null && (Same(item.itemName, name) || Same(item.name, name)))
                return item.prefab.ResourcePath;
        return name.Length > 0 && Resources.Load<GameObject>(name) != null ? name : null;
    }

    private static Vector3? AimPoint(string[] w)
    {
        if (w.Length == 3 && w[1] == "enemy")
            return Enemy(w[2])?.CenterTransform.position;
        if (w.Length == 3 && w[1] == "player")
        {
            PlayerAvatar p = Player(w[2]);
            if (p == null) return null;
            // A tumbling player is their loose body, which is what a cannon loads.
            return p.tumble != null && p.tumble.isTumbling ? p.tumble.transform.position : p.PlayerVisionTarget.VisionTransform.position;
        }
        if (w.Length == 2 && w[1] == "item")
        {
            Vector3 eye = PlayerAvatar.instance.localCamera.GetOverrideTransform().position;
            return Loose().OrderBy(g => Vector3.Distance(g.transform.position, eye)).FirstOrDefault()?.transform.position;
        }
        return null;
    }

    // Turns the local player's view, and the held item with it. In the game a turn takes many frames and the item
    // keeps up; here the turn is instant, and the item would only catch up in its next LateUpdate, after a gun
    // fired that frame had already shot the old way.
    private static void Turn(Transform view, Quaternion rotation)
    {
        Transform held = PlayerAvatar.instance.physGrabber.grabbedPhysGrabObject?.transform;
        Vector3 at = held != null ? view.InverseTransformPoint(held.position) : Vector3.zero;
        Quaternion relative = held != null ? Quaternion.Inverse(view.rotation) * held.rotation : Quaternion.identity;
        view.rotation = rotation;
        if (held != null) held.SetPositionAndRotation(view.TransformPoint(at), rotation * relative);
    }

    // Every loose item and valuable in the level that the local player does not hold.
    private static IEnumerable<PhysGrabObject> Loose() =>
        Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)
            .Where(g => !g.dead && !g.playerGrabbing.Contains(PlayerAvatar.instance.physGrabber));

    // How far off the crosshair a thing is: the local player grabs what they look at, as in the game.
    private static float Angle(Transform view, Component c) => Vector3.Angle(c.transform.position - view.position, view.forward);

    private static PlayerAvatar Player(string name) =>
        GameDirector.instance.PlayerList.FirstOrDefault(p => Same(p.playerName, name));

    // Enemies are numbered from 1 in EnemyDirector's order, as status lists them.
    private static Enemy Enemy(string number)
    {
        List<EnemyParent> enemies = EnemyDirector.instance.enemiesSpawned;
        return int.TryParse(number, out int n) && n >= 1 && n <= enemies.Count ? enemies[n - 1].Enemy : null;
    }

    private static string Name(GameObject go)
    {
        ItemAttributes attributes = go.GetComponent<ItemAttributes>();
        return attributes != null && attributes.item != null ? attributes.item.itemName : go.name;
    }

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
    }

    private static float Signed(float angle) => angle > 180f ? angle - 360f : angle;

    private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
