// Stand-in for the game's part API (Part, PartModule, fields, variants, mass modifiers), written from how the mod calls it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public PartModuleList Modules = new PartModuleList();
    public List<Part> children = new List<Part>();
    public Part parent;
    public List<Part> symmetryCounterparts = new List<Part>();
    public InternalModel internalModel;
    public float mass, prefabMass;
    public double maxTemp = 2000, skinMaxTemp = 2000;

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) { T t = m as T; if (t != null) return t; }
        return null;
    }

    // mass = the prefab's mass plus what each IPartMassModifier module adds
    public void UpdateMass()
    {
        if (partInfo != null && partInfo.partPrefab != null) prefabMass = partInfo.partPrefab.mass;
        float m = prefabMass;
        foreach (PartModule pm in Modules)
        {
            IPartMassModifier mm = pm as IPartMassModifier;
            if (mm != null) m += mm.GetModuleMass(prefabMass, ModifierStagingSituation.CURRENT);
        }
        mass = m;
    }

    // host side: adds the PartModule class of that name (from the loaded assemblies) to this part
    public PartModule AddModule(string moduleName)
    {
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type t;
            try { t = Array.Find(a.GetTypes(), x => x.Name == moduleName && typeof(PartModule).IsAssignableFrom(x)); }
            catch (ReflectionTypeLoadException) { continue; }
            if (t == null) continue;
            PartModule pm = (PartModule)gameObject.AddComponent(t);
            pm.part = this;
            Modules.Add(pm);
            return pm;
        }
        throw new ArgumentException("no PartModule class " + moduleName);
    }

    void Start()
    {
        // Outside the editor every module gets Flying here, while the game picks one of several
        // states from the vessel's situation, such as PreLaunch, Landed, Splashed or Orbital.
        PartModule.StartState s = HighLogic.LoadedSceneIsEditor ? PartModule.StartState.Editor : PartModule.StartState.Flying;
        foreach (PartModule m in Modules.ToArray()) m.OnStart(s);
        foreach (PartModule m in Modules.ToArray()) m.OnStartFinished(s);
    }
}

public class PartModuleList : List<PartModule>
{
    public T GetModule<T>() where T : class { return GetModule<T>(0); }
    // the index-th module of type T
    public T GetModule<T>(int index) where T : class
    {
        foreach (PartModule m in this) { T t = m as T; if (t != null && index-- == 0) return t; }
        return null;
    }
}

public class PartModule : MonoBehaviour
{
    public enum StartState { None, Editor, Flying }
    public Part part;
    public string moduleName { get { return GetType().Name; } }
    BaseFieldList fields;
    public BaseFieldList Fields
    {
        get
        {
            if (fields != null) return fields;
            fields = new BaseFieldList();
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                KSPField a = (KSPField)Attribute.GetCustomAttribute(f, typeof(KSPField));
                if (a != null) fields.Add(new BaseField(f, a));
            }
            return fields;
        }
    }
    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }

    // as the game saves a craft: the module's name and every persistent field as text
    public void Save(ConfigNode node)
    {
        if (!node.HasValue("name")) node.AddValue("name", moduleName);
        foreach (BaseField f in Fields) if (f.isPersistant) node.AddValue(f.name, f.GetValue(this));
    }

    /// <summary>
    /// No OnLoad call follows here, while the game's PartModule.Load calls the module's OnLoad
    /// override after reading the fields, and its Save likewise calls OnSave.
    /// </summary>
    public void Load(ConfigNode node)
    {
        foreach (BaseField f in Fields)
        {
            string v = node.GetValue(f.name);
            if (!f.isPersistant || v == null) continue;
            Type t = f.FieldInfo.FieldType;
            if (t == typeof(string)) f.SetValue(v, this);
            else if (t.IsEnum) f.SetValue(Enum.Parse(t, v), this);
            else f.SetValue(Convert.ChangeType(v, t, CultureInfo.InvariantCulture), this);
        }
    }
}

public class BaseField
{
    public string name, guiName, guiUnits, guiFormat;
    public bool guiActive, guiActiveEditor, isPersistant;
    public FieldInfo FieldInfo;
    public BaseField(FieldInfo f, KSPField a)
    {
        FieldInfo = f; name = f.Name; guiName = a.guiName ?? f.Name; guiUnits = a.guiUnits; guiFormat = a.guiFormat;
        guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor; isPersistant = a.isPersistant;
    }
    public object GetValue(object host) { return FieldInfo.GetValue(host); }
    public void SetValue(object value, object host) { FieldInfo.SetValue(host, value); }
}

public class BaseFieldList : List<BaseField>
{
    public BaseField this[string name] { get { return Find(f => f.name == name); } }
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor;
    public string guiName, guiUnits, guiFormat;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute { public bool active; }

public class BaseEventDetails { }

public class AvailablePart
{
    public string name, title;
    public Part partPrefab;
}

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    public static void Register(AvailablePart p) { LoadedPartsList.Add(p); }
    public static AvailablePart getPartInfoByName(string name) { return LoadedPartsList.Find(p => p.name == name); }
}

public class InternalModel : MonoBehaviour { }

public class ModuleJettison : PartModule
{
    public bool isJettisoned;
    public Transform jettisonTransform;
}

public class PartVariant { public string Name { get; set; } }

public class ModulePartVariants : PartModule
{
    public List<PartVariant> variantList = new List<PartVariant>();
    public PartVariant SelectedVariant;
    /// <summary>
    /// Only SelectedVariant changes here, while the game's SetVariant also applies the chosen
    /// variant to the part's model.
    /// </summary>
    public void SetVariant(string name) { PartVariant v = variantList.Find(x => x.Name == name); if (v != null) SelectedVariant = v; }
}

public enum ModifierStagingSituation { CURRENT, UNSTAGED, STAGED }
public enum ModifierChangeWhen { FIXED, STAGED, CONSTANTLY }

public interface IPartMassModifier
{
    float GetModuleMass(float defaultMass, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleMassChangeWhen();
}
