/*
 * Keeps a user-defined value's signature in Unity-serialized string fields and exposes typed views
 * over them, announcing each edit through the shared PropertyDidChange source. Argument types are
 * converted to and from type strings on every access, and argument names are rebuilt from
 * placeholders whenever their count stops matching the types. Reading Name can itself rewrite the
 * stored name and raise an event.
 */
using System;
using System.Linq;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Unity.Macros;
using BrainBuilder.Common;
using UnityEngine;
using BrainBuilder.Common.Data;

namespace BrainBuilder.Unity.Model
{
  [Serializable]
  public class ValueDefinition : ICustomBrainItem
  {
    [SerializeField]
    string _name;
    [SerializeField]
    string[] _argTypes;
    [SerializeField]
    string[] _argNames;
    [SerializeField]
    string[] _folderNames;
    [SerializeField]
    string[] _defaultArgs;
    [SerializeField]
    string _documentation;

    public ValueDefinition()
    {
    }

    /// <summary>
    /// Static, so one subscriber list hears changes from every instance; the sender and property
    /// name tell them apart.
    /// </summary>
    public static readonly EventSource<ValueDefinition,string> PropertyDidChange = new EventSource<ValueDefinition,string>();

    public string Name
    {
      get {
        AddParamsToName();
        return _name;
      }
      set {
        if (_name == value) {
          return;
        }
        _name = value;
        OnPropertyDidChange ("Name");
      }
    }

    public Type[] ArgTypes
    {
      get {
        return _argTypes.Select ( (string name) => TypeSerializer.Deserialize(name)).ToArray();
      }
      set {
        _argTypes = value.Select( (Type type) => TypeSerializer.Serialize(type)).ToArray();
        OnPropertyDidChange("ArgTypes");
      }
    }

    public string[] ArgNames
    {
      get
      {
        if (_argNames == null || _argNames.Length != _argTypes.Length) {
          InitArgNames();
        }
        return _argNames.ToArray();
      }
    }

    public void SetArgName(int index, string name)
    {
      _argNames[index] = name;
      OnPropertyDidChange("ArgNames");
    }

    void OnPropertyDidChange (string property)
    {
      PropertyDidChange.Emit(this,property);
    }

    void InitArgNames ()
		{
			_argNames = SlotMacroParticle.ArgumentPlaceholders(ArgTypes).Select( (Particle p) => p.FlattenedString() ).ToArray();
		}

    void AddParamsToName ()
    {
      // A name that already holds "%1" is treated as parameterised and is left alone, as the
      // materializer does.
      if (ArgTypes.Length == 0 || _name.IndexOf("%1") != -1) {
        return;
      }
      // For "Speed" with two argument types this builds "%1,%2", so the name becomes
      // "Speed(%1,%2)". Existing percent signs are doubled first, so "50%" with one argument
      // becomes "50%%(%1)". Either result contains "%1", so later reads return early.
      var argNames = string.Join(",",Enumerable.Range(1,ArgTypes.Length).Select( (int i) => "%" + i).ToArray());
      Name = _name.Replace("%","%%") + "(" + argNames + ")";
    }
  }
}
