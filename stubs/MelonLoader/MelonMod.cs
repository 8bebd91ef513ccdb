// Stand-in for MelonLoader's MelonMod base class and its assembly attributes (the loader can't run here).
using System;
using System.Reflection;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        private MelonInfoAttribute _info;

        public MelonInfoAttribute Info
        {
            // The info is read lazily from the assembly's MelonInfo attribute, whereas in
            // MelonLoader the loader assigns it when it registers the mod.
            get { return _info ??= GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>(); }
            set { _info = value; }
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }

        public MelonGameAttribute(string developer = null, string name = null)
        {
            Developer = developer;
            Name = name;
        }
    }
}
