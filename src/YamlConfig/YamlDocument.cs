using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using YamlDotNet.Serialization;

namespace YamlConfig;

public abstract class YamlDocument
{
  public readonly List<string> configErrors = [];
  public readonly List<string> configWarnings = [];
  protected readonly Dictionary<string, List<string>> groups = new();
  public IReadOnlyDictionary<string, List<string>> Groups => groups;

  protected abstract void ParsePrimarySection(Section primarySection);

  /// <summary>
  /// Allows you to parse level ranges 
  /// </summary>
  protected virtual int LevelCount => 1;

  protected virtual bool TryParseCustomScalar(Type type, string input, out object output) {
    output = null;
    return false;
  }

  public static object ParseYaml(string text)
  {
    // A leading byte-order mark is stripped, so files saved with one still parse.
    return new DeserializerBuilder().Build().Deserialize<object>(text.TrimStart('\uFEFF'));
  }

  public void Parse(object configObj)
  {
    if (configObj is Dictionary<object, object> configDictObj)
    {
      var configDict = castDictToStringDict(configDictObj);
      foreach (var (key, value) in configDict)
      {
        if(string.Equals(key, "groups", StringComparison.OrdinalIgnoreCase))
          ParseGroups(value);
        else
        {
          // A throwaway root Section with an empty key is used so that child paths start at the
          // top-level key with no leading dot.
          var section = this.section(new Section(configDict, "", null, this), key);
          if (section != null)
          {
            ParsePrimarySection(section);
            // Dispose reports keys of the section that ParsePrimarySection never read, so it must
            // run after parsing.
            section.Dispose();
          }
          else
            configErrors.Add("All top-level keys must be a mapping. Got unexpected " + (value?.GetType().ToString() ?? "null") + " for key '" + key + "'.");
        }
      }
    }
    else if (configObj != null)
      configErrors.Add("The file must be a mapping of names to settings, got " + configObj.GetType().Name);
    // Verify runs even when the file is not a mapping or is empty (null), so subclasses should
    // allow for having no parsed sections.
    Verify();
  }

  private void ParseGroups(object value)
  {
    if (value is not Dictionary<object, object> dict)
    {
      configErrors.Add("groups must contain a mapping from group to a list of group or member names");
      return;
    }
    foreach(var (k, v) in dict)
    {
      var key = k.ToString();
      List<string> usedIn;
      if (v is string str)
        usedIn = [str];
      else if (v is List<object> lst)
        usedIn = lst.Where(s => s != null).Select(s => s.ToString()).ToList();
      else
      {
        configErrors.Add("groups." + key + " contains an invalid value (" + (v?.GetType().Name ?? "null") + ")");
        continue;
      }
      // Both group names and members are lower-cased so lookups in resolveGroupsForName are
      // case-insensitive. A repeated group key overwrites the earlier one.
      groups[key.ToLower()] = usedIn.Select(s => s.ToLower()).ToList();
    }
  }

  protected virtual void Verify() { }

  /// <summary>
  /// Adds every group that transitively contains name. The Contains check on groupNames stops
  /// cycles between groups from recursing forever. Names must already be lower-case to match.
  /// </summary>
  protected void resolveGroupsForName(List<string> groupNames, string name) {
    foreach (var (group, members) in groups)
      if (!groupNames.Contains(group) && members.Contains(name))
      {
        groupNames.Add(group);
        resolveGroupsForName(groupNames, group);
      }
  }

  public List<string> ResolveNames(IEnumerable<string> ownNames, params string[] trailingSpecialGroups) {
    // Own names come first and are deduplicated, followed by the groups they belong to in
    // discovery order, then the trailing groups. The trailing groups are not deduplicated.
    var result = ownNames.Select(n => n.ToLower()).Distinct().ToList();
    // This iterates over a snapshot, because resolveGroupsForName appends to result.
    foreach (var r in result.ToArray())
      resolveGroupsForName(result, r);
    result.AddRange(trailingSpecialGroups.Select(g => g.ToLower()));
    return result;
  }

  protected static void AssignConfig<T>(ref T newConfig, T inConfig) where T : class
  {
    if (newConfig == null)
      newConfig = inConfig;
  }

  protected static void AssignConfig<T>(ref T? newConfig, T? inConfig) where T : struct
  {
    if (newConfig == null)
      newConfig = inConfig;
  }

  protected static void AssignEnumConfig<T>(ref Dictionary<int, Dictionary<T, float[]>> newConfig, Dictionary<int, Dictionary<T, float[]>> inConfig)
  {
    if (inConfig == null) return;
    // On first assignment the level maps are copied, so later merges never write into inConfig's
    // inner dictionaries.
    if (newConfig == null)
      newConfig = inConfig.ToDictionary(kv => kv.Key, kv => kv.Value.ToDictionary(k => k.Key, k => k.Value));
    else
      foreach (var (inLevel, levelConfig) in inConfig)
      {
        // Existing entries win, so inConfig only fills levels and enum keys that are not yet set.
        // A missing level is stored as a copy, so a later merge never writes into inConfig.
        if (!newConfig.ContainsKey(inLevel))
          newConfig[inLevel] = levelConfig.ToDictionary(k => k.Key, k => k.Value);
        else
          foreach (var (inT, inChance) in levelConfig)
            if (!newConfig[inLevel].ContainsKey(inT))
              newConfig[inLevel][inT] = inChance;
      }
  }

  /// <summary>
  /// Takes a config dictionary of "int" (whatever it means) and makes sure all keys
  /// between the lowest and highest key are filled with the same value. For instance
  /// a config of { 0: A, 2: B, 4: C } will turn into { 0: A, 1: A, 2: B, 3: B, 4: C }.
  /// Or if it was { 1: B, 4: C } it will turn into { 0: B, 1: B, 2: B, 3: B, 4: C }
  /// </summary>
  protected void fillLevels<T>(Dictionary<int, T> config)
  {
    if (config == null) return;
    T value = default;
    int firstLevel = -1;
    // This walks levels from 0 up to LevelCount - 1 and carries the last value seen forward into
    // gaps. Keys at or above LevelCount are left as they are.
    for (int i = 0; i < LevelCount; i++)
    {
      if (config.TryGetValue(i, out var found))
      {
        value = found;
        if (firstLevel == -1)
          firstLevel = i;
      }
      else if (firstLevel != -1)
        config[i] = value;
    }
    // Levels below the first defined one copy that level's value. If no level is defined,
    // firstLevel stays -1 and nothing is filled.
    for (int i = 0; i < firstLevel; i++)
      config[i] = config[firstLevel];
  }

  protected static Dictionary<string, object> castDictToStringDict(Dictionary<object, object> dict)
  {
    // Keys become case-insensitive. Keys that differ only by case collapse, and the last one wins.
    var result = new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);
    foreach (var (key, value) in dict)
      result[key.ToString()] = value;
    return result;
  }

  /// <summary>
  /// A callback that parses a single value from a key of a section.
  /// </summary>
  /// <param name="target">The config value you will be setting</param>
  /// <param name="sect">The section the value is found in</param>
  /// <param name="key">The key you should look for in the section</param>
  /// <returns>Return true if you did set the target, false if it was an error</returns>
  public delegate bool ParserDelegate<T>(ref T target, Section sect, string key);

  protected Section section(Section parent, string key) {
    var value = parent.Get(key);
    if (value is Dictionary<object, object> dict)
      return new Section(castDictToStringDict(dict), key, parent, this);
    else if (value != null)
      configWarnings.Add($"Expected a section containing further configuration values, got {value.GetType()} for {parent.Path}.{key}");
    return null;
  }

  private static readonly string[] falseWords = ["0", "false", "off", "no", "nope", "nah", "-",
        "hell no", "pls dont", "lol no", "certainly not", "absolutely not"];
  private static readonly string[] trueWords = ["1", "true", "on", "yes", "yep", "yeah", "+",
        "hell yeah", "ok", "okay", "k", "yaaas", "certainly", "absolutely"];

  private bool parseScalar(Type type, string input, out object output) {
    if (type == typeof(int))
    {
      if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
      {
        output = intValue;
        return true;
      }
    }
    else if (type == typeof(float))
    {
      if (float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var floatValue))
      {
        output = floatValue;
        return true;
      }
    }
    else if (type == typeof(bool))
    {
      if (falseWords.Contains(input.ToLower()))
      {
        output = false;
        return true;
      }
      if (trueWords.Contains(input.ToLower()))
      {
        output = true;
        return true;
      }
    }
    else if (type.IsEnum)
    {
      try
      {
        output = Enum.Parse(type, input, true);
        // Enum.Parse also accepts numeric strings and comma-separated member names, so these pass
        // as valid.
        return true;
      }
      catch (ArgumentException) { }
    }
    else if (TryParseCustomScalar(type, input, out output))
      return true;
    output = null;
    return false;
  }

  protected static bool TryParseBoolWord(string input, out bool value)
  {
    if (falseWords.Contains(input.ToLower()))
    {
      value = false;
      return true;
    }
    if (trueWords.Contains(input.ToLower()))
    {
      value = true;
      return true;
    }
    value = false;
    return false;
  }

  private bool parseScalar<T>(string input, out T output) where T : struct
  {
    if (parseScalar(typeof(T), input, out var o) && o is T t)
    {
      output = t;
      return true;
    }
    output = default;
    return false;
  }

  protected bool ParseScalarFromObject<T>(ref T target, Section sect, string key) where T : struct
  {
    T? value = null;
    if (ParseScalarFromObject(ref value, sect, key))
    {
      target = value.Value;
      return true;
    }
    return false;
  }

  protected bool ParseScalarFromObject<T>(ref T? target, Section sect, string key) where T : struct
  {
    var value = sect.Get(key);
    // An absent key is not an error. A present but empty key is already reported by Section.Get.
    if (value == null) return false;
    if (value is string s && parseScalar(s, out T t))
    {
      target = t;
      return true;
    }
    // This is also reached for non-string values such as lists or maps.
    configErrors.Add(sect.Path + "." + key + " is not a " + typeof(T).Name + " (" + key + ")");
    return false;
  }

  protected bool ParseStringFromObject(ref string target, Section sect, string key)
  {
    var value = sect.Get(key);
    if (value is string s)
    {
      target = s;
      return true;
    }
    if (value != null)
      configErrors.Add(sect.Path + "." + key + " is not a text value");
    return false;
  }

  /// <summary>
  /// Use this to get an arbitrary structure with the fields in T populated.
  /// The dict may specify a key for any public field, in any order,
  /// and every value is parsed as a scalar of the field's type
  /// </summary>
  private bool parseStructFromDict<T>(Dictionary<object, object> input, out T output, string path) where T : struct
  {
    output = default;
    if (typeof(T).IsPrimitive || typeof(T).IsEnum)
      return false;
    // The struct is boxed once so that FieldInfo.SetValue changes this copy. Setting fields on
    // output directly would change a temporary box.
    object boxedOutput = output;
    var foundKeys = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
    var modDict = castDictToStringDict(input);
    foreach (var field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
    {
      if (modDict.TryGetValue(field.Name, out var value))
      {
        foundKeys.Add(field.Name);
        if (value is string valueStr && parseScalar(field.FieldType, valueStr, out var fieldValue))
          field.SetValue(boxedOutput, fieldValue);
        else
          configErrors.Add(path + "." + field.Name + " is not " + field.FieldType.Name);
      }
    }
    // foundKeys ignores case like the lookup above, so a field named in another casing is not
    // reported.
    foreach (var key in modDict.Keys)
      if (!foundKeys.Contains(key))
      {
        configErrors.Add(path + " contains invalid key '" + key
          + "'. Allowed keys are " + string.Join(", ", typeof(T).GetFields().Select(f => f.Name)) + ".");
      }
    output = (T)boxedOutput;
    return true;
  }

  protected float[] ParseFloatList(string path, object value)
  {
    if (value is not List<object> lst)
      return null;
    // Items that fail to parse are reported and left as 0, so the array always has the same length
    // as the list.
    var result = new float[lst.Count];
    for (int i = 0; i < lst.Count; i++)
    {
      if (lst[i] is string valueStr && float.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var fieldValue))
        result[i] = fieldValue;
      else
        configErrors.Add($"{path}[{i}] is not a number");
    }
    return result;
  }

  protected List<string> ParseStringList(string path, object value)
  {
    if (value is string s)
      return [s];
    if (value is not List<object> lst)
      return null;
    return lst.Where(s => s != null).Select(s => s.ToString()).ToList();
  }

  private Dictionary<int, T> Repeat<T>(T value) => Enumerable.Range(0, LevelCount)
    .ToDictionary(i => i, _ => value);

  /// <summary>
  /// The "sect" parameter should be the Section you originally got your "target" from,
  /// this allows the function to provide error context. The "key" should be the key in
  /// the sect that you are parsing into this target.
  /// </summary>
  /// <param name="target"> The 'level-number to optional value' dictionary you intend to modify</param>
  /// <param name="sect"> The Section the key is in</param>
  /// <param name="key"> The key you are parsing, into this target dictionary</param>
  /// <returns>Returns false on errors, true otherwise, with the target potentially still being null after the call</returns>
  protected bool ParseLevelledScalar<T>(ref Dictionary<int, T?> target, Section sect, string key)
    where T : struct
  {
    var typeName = typeof(T).Name;
    var value = sect.Get(key);
    // A missing key leaves target untouched. The result reports whether a value from an earlier
    // assignment exists.
    if (value == null) return target != null;
    // First the constant cases: scalar or struct
    if (value.ToString().ToLower() == "default")
    {
      target = Repeat<T?>(null);
      return true;
    }
    else if (value is string valueStr && parseScalar(valueStr, out T t))
    {
      target = Repeat<T?>(t);
      return true;
    }
    else if (value is Dictionary<object, object> valueDict)
    {
      target = new();
      bool topLevel = true;
      foreach (var (levelObj, config) in valueDict)
      {
        var level = levelObj.ToString();
        if (int.TryParse(level, out var lvl))
        {
          if (config?.ToString().ToLower() == "default")
            target[lvl] = null;
          else if (config is string configStr && parseScalar(configStr, out T t2))
            target[lvl] = t2;
          else if (config is Dictionary<object, object> configDict && parseStructFromDict<T>(configDict, out var t3, $"{sect.Path}.{key}.{lvl}"))
            target[lvl] = t3;
          else
            configErrors.Add($"{sect.Path}.{key}.{lvl} is not 'default' nor {typeName}");
        }
        else if (topLevel && !typeof(T).IsPrimitive && !typeof(T).IsEnum
          && parseStructFromDict<T>(valueDict, out var structValue, sect.Path + "." + key))
        {
          // The break stops the loop here, because parseStructFromDict has already read and
          // checked all of the keys in the map.
          target = Repeat<T?>(structValue);
          break;
        }
        else
          configErrors.Add($"{sect.Path}.{key} contains a non-integer key {levelObj}");
        // This is cleared after the first entry, so a structure is only recognised when its first
        // key is not a number.
        topLevel = false;
      }
    }
    else
      configErrors.Add($"{sect.Path}.{key} is not 'default', {typeName} nor a map");
    return target != null;
  }

  /// <summary>
  /// Like the other overload but always assumes floats.
  /// </summary>
  /// <param name="target"> The 'level-number to optional value' dictionary you intend to modify</param>
  /// <param name="sect"> The Section the key is in</param>
  /// <param name="key"> The key you are parsing, into this target dictionary</param>
  /// <returns>Returns false on errors, true otherwise, with the target potentially still being null after the call</returns>
  protected bool ParseLevelledFloatList(ref Dictionary<int, float[]> target, Section sect, string key)
  {
    return ParseLevelledFloatList(ref target, sect, key, null);
  }

  /// <summary>
  /// Use this function to parse a scalar or list of floats from sect[key] into target.
  /// The 'interpretScalar' callback will be given strings and output float[].
  /// If null the scalar is just parsed as a float, but if the value is supposed to
  /// have some custom meaning (such as percentages (x0.01) or boolean (0=false, 1=true)) you can provide
  /// your own interpretation function here. It will be reported in error messages as assuming integer scalars
  /// rather than float, so if you support more than floats take that into account.
  /// The "sect" parameter should be the Section you originally got your "target" from,
  /// this allows the function to provide error context. The "key" should be the key in
  /// the sect that you are parsing into this target.
  /// </summary>
  /// <returns>Returns false on errors, true otherwise, with the target potentially still being null after the call</returns>
  protected bool ParseLevelledFloatList(
    ref Dictionary<int, float[]> target, Section sect, string key, Func<string, float[]> interpretScalar = null)
  {
    static float[] parseScalar(string s, ref Func<string, float[]> interpretScalar)
    {
      if (interpretScalar != null)
        return interpretScalar(s);
      if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
        return null;
      return [f];
    }

    var value = sect.Get(key);
    if (value == null) return target != null;
    // The error text says "integer" whenever a custom interpreter is given, as the summary
    // describes.
    var floatsType = interpretScalar == null ? "number" : "integer";
    // First the constant cases: scalar or list
    if (value.ToString().ToLower() == "default")
      target = Repeat<float[]>(null);
    else if (value is string valueStr && parseScalar(valueStr, ref interpretScalar) is float[] fl)
      target = Repeat(fl);
    else if (ParseFloatList(sect.Path + "." + key, value) is float[] fl2)
      target = Repeat(fl2);
    else if (value is Dictionary<object, object> valueDict)
    {
      target = new();
      foreach (var (levelObj, config) in valueDict)
      {
        if(!int.TryParse(levelObj.ToString(), out var lvl))
          configErrors.Add($"{sect.Path}.{key} contains a non-integer key {levelObj}");
        else if (config?.ToString().ToLower() == "default")
          target[lvl] = null;
        else if (config is string configStr && parseScalar(configStr, ref interpretScalar) is float[] fl3)
          target[lvl] = fl3;
        else if (ParseFloatList($"{sect.Path}.{key}.{lvl}", config) is float[] fl4)
          target[lvl] = fl4;
        else
          configErrors.Add($"{sect.Path}.{key}.{lvl} is not 'default', {floatsType} nor a list");
      }
    }
    else
      configErrors.Add($"{sect.Path}.{key} is not 'default', {floatsType}, a list nor a map");
    return target != null;
  }

  /// <summary>
  /// Use this to parse 'level-number to enum-type to chances" structures.
  /// </summary>
  /// <param name="target"> The 'level-number to enum-type to optional float-list' dictionary you intend to modify</param>
  /// <param name="sect"> The Section the key is in</param>
  /// <param name="key"> The key you are parsing, into this target dictionary</param>
  /// <returns>Returns false on errors, true otherwise, with the target potentially still being null after the call</returns>
  protected bool ParseLevelledEnumMap<T>(ref Dictionary<int, Dictionary<T, float[]>> target, Section sect, string key)
    where T : struct, IConvertible
  {
    return ParseLevelledEnumMap(ref target, sect, key, null);
  }

  /// <summary>
  /// Use this to parse 'level-number to enum-type to chances" structures. If a value other than
  /// bare number is supposed to mean an enum, then set it to a string with the enum name it means
  /// in bareValueKey (typically when a number expresses probability).
  /// </summary>
  /// <param name="target"> The 'level-number to enum-type to optional float-list' dictionary you intend to modify</param>
  /// <param name="sect"> The Section the key is in</param>
  /// <param name="key"> The key you are parsing, into this target dictionary</param>
  /// <returns>Returns false on errors, true otherwise, with the target potentially still being null after the call</returns>
  protected bool ParseLevelledEnumMap<T>(
    ref Dictionary<int, Dictionary<T, float[]>> target, Section sect, string key, T? bareValueKey = null)
    where T : struct, IConvertible
  {
    // Enum members whose value is 0 are left out of every listing, default fill and "other" share,
    // so 0 acts as a "none" member that is never given a chance.
    var allEnumValues = ((T[])Enum.GetValues(typeof(T)))
      .Where(t => t.ToInt32(CultureInfo.InvariantCulture) != 0).ToList();
    // With bareValueKey set, a bare number goes to that single member. Without it, the same number
    // is given to every non-zero member.
    Dictionary<T, float[]> fromChance(float chance) => bareValueKey.HasValue
      ? new Dictionary<T, float[]> { { bareValueKey.Value, [chance] } }
      : allEnumValues.ToDictionary(k => k, _ => new[] { chance });
    var value = sect.Get(key);
    if (value == null) return target != null;
    // First the constant cases: scalar or list
    if (value.ToString().ToLower() == "default")
      target = Repeat(allEnumValues.ToDictionary(k => k, _ => (float[])null));
    else if (value is string valueStr)
    {
      if (float.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var float1))
        target = Repeat(fromChance(float1));
      else if(!bareValueKey.HasValue && Enum.TryParse<T>(valueStr, true, out var v))
        target = Repeat(new Dictionary<T, float[]> { { v, [100] } });
      else
        configErrors.Add(sect.Path + "." + key + " contains invalid value " + valueStr + ", expecting default, a number, "
          + (!bareValueKey.HasValue ? string.Join(", ", allEnumValues) + " or a map" : "a list or a map"));
    }
    else if (bareValueKey.HasValue && value is List<object>)
    {
      // A bad list item is reported inside ParseFloatList. The array is still stored, with 0 in
      // the place of each bad item.
      if (ParseFloatList(sect.Path + "." + key, value) is float[] list)
        target = Repeat(new Dictionary<T, float[]>() { { bareValueKey.Value, list } });
    }
    else if (value is Dictionary<object, object> dict)
    {
      target = new();
      if (dict.Count > 0)
      {
        // Only the first key decides the layout: a numeric first key means the whole map is read
        // by level, and any later non-numeric key is reported as mixing. A map whose first key is
        // a name is read as one chance map for all levels.
        bool parseAsLevels = int.TryParse(dict.First().Key.ToString(), out var _);
        if (parseAsLevels)
          foreach (var (levelKey, levelValues) in dict)
          {
            if (!int.TryParse(levelKey.ToString(), out var level))
            {
              configErrors.Add(sect.Path + "." + key + " mixes level numbers and names as keys");
              continue;
            }
            if (levelValues?.ToString().ToLower() == "default")
              target[level] = allEnumValues.ToDictionary(k => k, _ => (float[])null);
            else if(levelValues is string levelValuesStr && float.TryParse(levelValuesStr,
                NumberStyles.Float, CultureInfo.InvariantCulture, out var float2))
              target[level] = fromChance(float2);
            else if (levelValues is Dictionary<object, object> levelDict)
              target[level] = ParseEnumChances($"{sect.Path}.{key}[{level}]", levelDict, allEnumValues);
            else
              configErrors.Add($"{sect.Path}.{key}[{level}] is not a mapping from names to chances");
          }
        else
        {
          // parsed from dict, repeated on all levels
          Dictionary<T, float[]> chances = ParseEnumChances(sect.Path + "." + key, dict, allEnumValues);
          for (int i = 0; i < LevelCount; i++)
            target[i] = chances;
        }
      }
    }
    else
      configErrors.Add(sect.Path + "." + key + " is not a number" + (bareValueKey.HasValue ? ", a list" : "") + ", 'default' nor a map");
    return target != null;
  }

  private Dictionary<T, float[]> ParseEnumChances<T>(string path, 
    Dictionary<object, object> dict, List<T> allEnumValues) where T : struct, IConvertible
  {
    var result = new Dictionary<T, float[]>();
    var hasOther = false;
    float[] chancesInOther = null;
    foreach (var (cKey, cValue) in dict)
    {
      var keyName = cKey.ToString();
      bool isOther = keyName.ToLower() == "other";
      T keyEnum = default;
      if (!isOther && !Enum.TryParse(keyName, true, out keyEnum))
      {
        configErrors.Add(path + " contains unexpected key " + keyName + ", expecting either other, " + string.Join(", ", allEnumValues));
        continue;
      }
      float[] chances;
      if (cValue?.ToString().ToLower() == "default")
        chances = null;
      else if (cValue is string cValueStr && float.TryParse(cValueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var float1))
        chances = [float1];
      else if (ParseFloatList(path + "." + keyName, cValue) is float[] arr)
        chances = arr;
      else
      {
        configErrors.Add($"{path}.{keyName} (value '{(cValue is string s ? s : cValue?.GetType().Name ?? "null")}') is not a number or list of numbers");
        continue;
      }
      if (isOther)
      {
        hasOther = true;
        chancesInOther = chances;
      }
      else
        result[keyEnum] = chances;
    }
    if (hasOther)
    {
      // Counts only enum values still missing from result, so "other" is split evenly among them.
      // Example: 5 non-zero values, 2 named explicitly, other: [60] gives each of the remaining 3
      // a chance of [20].
      var undefined = allEnumValues.Count(v => !result.ContainsKey(v));
      // When every value is already named, undefined is 0 and the loop below adds nothing, so no
      // division by zero happens. A "default" other (null) is copied as null to each missing
      // value.
      if (chancesInOther != null && undefined > 0)
        chancesInOther = chancesInOther.Select(p => p / undefined).ToArray();
      foreach (var v in allEnumValues)
        if (!result.ContainsKey(v))
          result[v] = chancesInOther;
    }
    return result;
  }

  public sealed class Section : IDisposable
  {
    private readonly Section parent;
    private readonly HashSet<string> knownKeys = new(StringComparer.CurrentCultureIgnoreCase);
    private readonly Dictionary<string, object> dict;
    public readonly string dictKey;
    /// <summary>
    /// Segments whose parent has an empty key get no leading dot, so a top-level section's path is
    /// just its own key.
    /// </summary>
    public string Path => (parent == null || parent.dictKey == "" ? "" : parent.Path + ".") + dictKey;
    private readonly YamlDocument document;

    public Section(Dictionary<string, object> dict, string key, Section parent, YamlDocument document) {
      this.dict = dict;
      dictKey = key;
      this.parent = parent;
      this.document = document;
    }
    public object Get(string key) {
      // Recording the key even when it is absent keeps Dispose from warning about keys the parser
      // asked for.
      knownKeys.Add(key); // known during parse config, though we may still have missing config
      if (dict.TryGetValue(key, out var value) && value == null)
        document.configErrors.Add(Path + "." + key + " cannot be empty");
      return value;
    }
    public bool Has(string key) => dict.ContainsKey(key);
    public IEnumerable<string> Keys => dict.Keys;
    public IEnumerable<string> KeysWithPrefix(string prefix) => dict.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    public void Dispose() {
      // These are the keys never passed to Get, which are reported as unknown.
      var unknownKeys = dict.Keys.Where(key => !knownKeys.Contains(key)).ToArray();
      if (unknownKeys.Length > 0)
        document.configWarnings.Add(Path + " contains unknown keys " + string.Join(", ", unknownKeys));
    }
  }
}
