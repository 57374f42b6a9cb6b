#!/usr/bin/env python3
"""Builds the binary data files from the readable sources in data/src (stdlib only).

  python3 data/build.py        (from anywhere; paths are relative to this file)

Writes, in the exact order the client's DeSerialize methods read them:
  web/high/staticdata/staticdata       StaticData.DeSerialize (src/StaticData.cs)
  web/high/staticdata/staticdata_hash  {"codeHash": StaticData.CODE_HASH}
  lang/text_<lang>                     TextData.DeSerialize (src/TextData.cs), one per src/text/<lang>.json
                                       (a key another language lacks keeps its text in en.json)
Files are rewritten only when their bytes change.

Sources: src/staticdata/<section>.json, one file per StaticData field. Dict sections are
{key: record}; a record may leave out "uid" (it is then the key) and "hash" (then "").
Every other field of the C# record must be there, named as in the C# class; unknown fields fail.
Encoding (little-endian BinaryReader): s = ReadString (7-bit varint length + UTF-8),
b = byte, h = Int16, H = UInt16, i = Int32, q = Int64, f = Single, d = Double,
counts are UInt16, a layout row list is UInt16 rows x (UInt16 n x byte).
"""
import json, os, re, struct, sys

HERE = os.path.dirname(os.path.abspath(__file__))
DISC = "metalworking woodworking textileworking alchemy channeling weaponcrafting armormaking craftsmanship jewelry enchanting tinkering"

# Record layouts, in read order (src/*Data.cs DeSerialize).
REC = {
    "AchievementData": "uid:s parent:s family:s level:b hidden:b unlock:s threshold:i reward:s hash:s",
    "AdventureData": "uid:s parent:s difficulty:i duration:i lootGems:i reward:s q0:s q1:s q2:s q3:s q4:s q5:s "
                     "ex1:i ex2:i ex3:i ex4:i ex5:i chest:s hash:s",
    "BuildingCityData": "name:s x:h y:h w:h h:h",
    "ImprovementCityData": "name:s show:b x:h y:h w:h h:h",
    "CityData": "name:s w:h h:h buildings:[BuildingCityData] improvements:[ImprovementCityData]",
    "CurveData": "value:q target:q unit:d",
    "CustomerData": "uid:s level:h flag:i recruit:h gender:s classtype:s multiplier:f power:i intelligence:b sociability:b patience:b "
                    + " ".join(t + ":s" for t in "ws wa wd wp wm wt wb wg ah am al hh hl gh gl bh bl s uh up us uw xl xp xr".split())
                    + " weapon:s armor:s body:s usable:s jewel:s passByLvl:b l1:b l1P:s l2:b l2P:s l3:b l3P:s miniAsset:s hdAsset:s hash:s",
    "DailyGoalData": "uid:s type:s description:s",
    "FameLevelData": "xp:i investment:i gems:i",
    "GemPackageData": "uid:s priority:i info:i gems:i kreds:i days:i usd:s hash:s",
    "HeroLevelData": "xp:i power:i",
    "BoostData": "modifies:s val:f op:s type:i",
    "ImprovementData": "uid:s family:s level:i amount:q parent:s population:h tavern:b resource:s resourceRate:h worker:s workerMaxLevel:b "
                       "hero:s heroMaxLevel:b adventure:s adventureMaxBoss:b collective:s individual:s "
                       "collectives:[BoostData] individuals:[BoostData] hash:s",
    "ItemData": "uid:s level:h price:i power:i xp:i type:s rare:H iron:H wood:H leather:H herb:H steel:H hardwood:H fabric:H oil:H gems:H mana:H "
                "item1:s i1t:s i1q:b i1c:b item2:s i2t:s i2q:b i2c:b " + " ".join(d + ":i" for d in DISC.split())
                + " l1:H l2:H l3:H l4:H l5:H l1B:s l2B:s l3B:s l4B:s l5B:s hash:s",
    "LayoutRawData": "b:J f:J t:J d:J s:J e:J",
    "ModuleData": "uid:s family:s type:s level:b levelRequirement:b cost:i costGold:i time:i anchor:s width:b height:b maximum:H "
                  + " ".join(d + ":H" for d in DISC.split())
                  + " appealScore:i capacity:i resStorage:i energyCapacity:i energyBonus:i storage:i energyItemtype:s resource:s fusionMax:i hash:s",
    "PowerData": "uid:s target:s condition:s modifies:s hash:s",
    "QuestData": "uid:s index:b difficulty:H level:H duration:q hero:s equipment0:s q0:b "
                 + " ".join("companion%d:s equipment%d:s q%d:b" % (n, n, n) for n in range(1, 6)) + " reward:s",
    "RouletteLevelData": "level:q priceSpin:q gold:q gems:q key:s item:q " + " ".join("roulette%d:s w%d:q" % (n, n) for n in range(1, 13)),
    "RouletteStreakData": "streak:q type:s effect:s",
    "ShopkeeperCustomizationData": "uid:s gender:s family:s cost:i level:i assetName:s fullHead:b hash:s",
    "ShopLevelData": "cost:q gems:i maximumVisitors:b maximumFurniture:b",
    "SlotData": "gold:i level:b gems:i",
    "StarterPackageData": "uid:s priority:i usd:s flag:i expiry:i expiresFrom:s gems:i kreds:i days:i gold:i "
                          "items:s slots:s blueprints:s modules:s customizations:s hash:s",
    "TemporaryPowerData": "uid:s key:s duration:q power:s cost:i hash:s",
    "TutorialData": "uid:s level:q location:s index:b order:b ignoreObjective:s hash:s",
    "WorkerData": "uid:s flag:i " + " ".join(d + ":H" for d in (DISC + " mastery").split())
                  + " startingRecipes:s xpScale:f payBase:i payScale:f pointsPerLevel:H hash:s",
    "WorkerLevelData": "xp:i",
    "ConstantsData": None,  # field list read from src/ConstantsData.cs (180 fields)
}

# StaticData sections in DeSerialize order: (field/file name, dict|list|one, record type).
SECTIONS = [("achievements", "dict", "AchievementData"), ("adventures", "dict", "AdventureData"),
            ("city", "one", "CityData"), ("constants", "one", "ConstantsData")] + \
    [(c, "list", "CurveData") for c in "investCurve craftingCurves goldCurves questCurves repairCurves "
                                         "resourceT1Curves resourceT2Curves resourceT3Curves healCurves".split()] + \
    [("customers", "dict", "CustomerData"), ("dailygoals", "dict", "DailyGoalData"), ("fameLevels", "list", "FameLevelData"),
     ("gemPackages", "dict", "GemPackageData"), ("heroLevels", "list", "HeroLevelData"), ("improvements", "dict", "ImprovementData"),
     ("items", "dict", "ItemData"), ("layoutsStoreFront", "dict", "LayoutRawData"), ("modules", "dict", "ModuleData"),
     ("powers", "dict", "PowerData"), ("quests", "dict", "QuestData"), ("rouletteLevels", "list", "RouletteLevelData"),
     ("rouletteStreaks", "list", "RouletteStreakData"), ("shopkeeperCustomizationsData", "dict", "ShopkeeperCustomizationData"),
     ("shopLevels", "list", "ShopLevelData")] + \
    [(s, "list", "SlotData") for s in "craftSlotLevels questSlotLevels employeeSlotLevels tradeSlotLevels".split()] + \
    [("starterPackages", "dict", "StarterPackageData"), ("temporaryPowers", "dict", "TemporaryPowerData"),
     ("tutorials", "dict", "TutorialData"), ("workers", "dict", "WorkerData"), ("workerLevels", "list", "WorkerLevelData")]

TEXT_SECTIONS = ("modules improvements items texts workers customers adventures quests achievements dialogs "
                 "gemPackages starterPackages powers temporaryPowers shopkeeperCustomization").split()

NUM = {"b": "<B", "h": "<h", "H": "<H", "i": "<i", "q": "<q", "f": "<f", "d": "<d"}
READ = {"String": "s", "Byte": "b", "Int16": "h", "UInt16": "H", "Int32": "i", "Int64": "q", "Single": "f", "Double": "d"}


def string(v):
    data = str(v).encode("utf-8")
    n, out = len(data), bytearray()
    while n >= 0x80:
        out.append((n & 0x7F) | 0x80)
        n >>= 7
    out.append(n)
    return bytes(out) + data


def count(n, where):
    if n > 0xFFFF:
        sys.exit("%s: more than 65535 entries" % where)
    return struct.pack("<H", n)


def fields(rtype):
    spec = REC[rtype]
    if spec is None:  # ConstantsData: take the read order from the C# file itself
        cs = open(os.path.join(HERE, "..", "src", "ConstantsData.cs"), encoding="utf-8").read()
        return [(n, READ[t]) for n, t in re.findall(r"this\.(\w+) = reader\.Read(\w+)\(\)", cs)]
    return [tuple(f.split(":")) for f in spec.split()]


def record(rtype, rec, where, key=None):
    rec = dict(rec)
    names = fields(rtype)
    if key is not None and "uid" in dict(names):
        if rec.setdefault("uid", key) != key:
            sys.exit("%s: uid %r differs from its key" % (where, rec["uid"]))
    if "hash" in dict(names):
        rec.setdefault("hash", "")
    unknown = set(rec) - set(dict(names))
    missing = [n for n, _ in names if n not in rec]
    if unknown or missing:
        sys.exit("%s (%s): unknown fields %s, missing fields %s" % (where, rtype, sorted(unknown), missing))
    out = bytearray()
    for name, t in names:
        v, w = rec[name], "%s.%s" % (where, name)
        try:
            if t == "s":
                out += string(v)
            elif t.startswith("["):
                out += count(len(v), w)
                for i, sub in enumerate(v):
                    out += record(t[1:-1], sub, "%s[%d]" % (w, i))
            elif t == "J":  # jagged byte lists: [[row values...], ...]
                out += count(len(v), w)
                for row in v:
                    out += count(len(row), w) + bytes(row)
            elif t in "fd":
                out += struct.pack(NUM[t], float(v))
            else:
                out += struct.pack(NUM[t], int(v))
        except (struct.error, TypeError, ValueError) as e:
            sys.exit("%s: bad value %r for type %s (%s)" % (w, v, t, e))
    return bytes(out)


def load(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def static_data():
    out = bytearray()
    for name, kind, rtype in SECTIONS:
        src = load(os.path.join(HERE, "src", "staticdata", name + ".json"))
        if kind == "one":
            out += record(rtype, src, name)
        elif kind == "list":
            out += count(len(src), name)
            for i, rec in enumerate(src):
                out += record(rtype, rec, "%s[%d]" % (name, i))
        else:
            out += count(len(src), name)
            for key, rec in src.items():
                out += string(key) + record(rtype, rec, "%s[%s]" % (name, key), key)
    return bytes(out)


def text_data(path):
    src = load(path)
    english = os.path.join(os.path.dirname(path), "en.json")
    if path != english:  # another language: what it doesn't translate keeps its English text
        src = {s: dict(load(english).get(s, {}), **src.get(s, {})) for s in TEXT_SECTIONS}
    if set(src) != set(TEXT_SECTIONS):
        sys.exit("%s: sections must be exactly %s" % (path, TEXT_SECTIONS))
    out = bytearray()
    for section in TEXT_SECTIONS:
        out += count(len(src[section]), section)
        for k, v in src[section].items():
            out += string(k) + string(v)
    return bytes(out)


def write(rel, data):
    path = os.path.join(HERE, rel)
    if os.path.exists(path) and open(path, "rb").read() == data:
        return
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)
    print("wrote", rel, len(data), "bytes")


def main():
    cs = open(os.path.join(HERE, "..", "src", "StaticData.cs"), encoding="utf-8").read()
    code_hash = re.search(r'CODE_HASH\s*=\s*"(\w+)"', cs).group(1)
    write("web/high/staticdata/staticdata", static_data())
    write("web/high/staticdata/staticdata_hash", (json.dumps({"codeHash": code_hash}) + "\n").encode())
    text_dir = os.path.join(HERE, "src", "text")
    for name in sorted(os.listdir(text_dir)):
        if name.endswith(".json"):
            write("lang/text_" + name[:-5], text_data(os.path.join(text_dir, name)))


if __name__ == "__main__":
    main()
