// Stand-in for the StarMap mod loader: the API that a mod sees, and the loader's own part that
// creates a mod and calls its attributed methods.
using System.Reflection;
using StarMap.API.Registries;
using StarMap.API.Services;

namespace StarMap.API
{
    /// <summary>Marks the class that the loader creates.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StarMapModAttribute : Attribute;

    /// <summary>Called once, before the game's main loop starts.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class StarMapBeforeMainAttribute : Attribute;

    /// <summary>Called each frame after the game's UI, as <c>void M(double dt)</c>.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class StarMapAfterGuiAttribute : Attribute;

    /// <summary>Called once when the mod is unloaded.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class StarMapUnloadAttribute : Attribute;

    /// <summary>Creates mods and calls their attributed methods.</summary>
    public sealed class ModLoader
    {
        public ModServiceRegistry Services { get; } = new();
        public ModMenuService Menu { get; } = new();

        /// <summary>Creates every <see cref="StarMapModAttribute"/> class of an assembly through its public constructor.</summary>
        public List<object> Load(Assembly assembly) =>
            assembly.GetTypes().Where(type => type.IsDefined(typeof(StarMapModAttribute)))
                .Select(type => type.GetConstructors().Single())
                .Select(constructor => constructor.Invoke(constructor.GetParameters().Select(Resolve).ToArray()))
                .ToList();

        /// <summary>Calls the mod's methods that carry <typeparamref name="TAttribute"/>.</summary>
        public static void Call<TAttribute>(object mod, params object[] arguments) where TAttribute : Attribute
        {
            foreach (MethodInfo method in mod.GetType().GetMethods())
            {
                if (method.IsDefined(typeof(TAttribute)))
                    method.Invoke(mod, arguments);
            }
        }

        private object Resolve(ParameterInfo parameter) =>
            parameter.ParameterType == typeof(IModServiceRegistry) ? Services
            : parameter.ParameterType == typeof(IModMenuService) ? Menu
            : throw new InvalidOperationException($"Nothing to inject for {parameter.ParameterType}");
    }
}

namespace StarMap.API.Registries
{
    public interface IModServiceRegistry
    {
        void RegisterService<T>(T service);

        /// <summary>Throws when nothing is registered as <typeparamref name="T"/>.</summary>
        T Get<T>();
    }

    public sealed class ModServiceRegistry : IModServiceRegistry
    {
        private readonly Dictionary<Type, object?> _services = [];

        public void RegisterService<T>(T service) => _services[typeof(T)] = service;

        public T Get<T>() => _services.TryGetValue(typeof(T), out object? service)
            ? (T)service!
            : throw new InvalidOperationException($"No service registered as {typeof(T)}");
    }
}

namespace StarMap.API.Services
{
    public interface IModMenuService
    {
        /// <summary>Adds an item to the mods menu; disposing the result removes it.</summary>
        IDisposable AddModMenuItem(string label, Action onClick);
    }

    public sealed class ModMenuService : IModMenuService
    {
        private readonly List<(string Label, Action OnClick)> _items = [];

        public IEnumerable<string> Labels => _items.Select(item => item.Label);

        public IDisposable AddModMenuItem(string label, Action onClick)
        {
            var item = (label, onClick);
            _items.Add(item);
            return new Removal(() => _items.Remove(item));
        }

        /// <summary>Clicks the menu item with this label, as the user does.</summary>
        public void Click(string label) => _items.First(item => item.Label == label).OnClick();

        private sealed class Removal(Action remove) : IDisposable
        {
            public void Dispose() => remove();
        }
    }
}
