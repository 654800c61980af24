// Stand-in for the outside library torneTec.Veos.Components.ComponentFoundation (component container); not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using torneTec.Veos.Components.ComponentFoundation.Attributes;
using torneTec.Veos.Components.ComponentFoundation.Exceptions;

namespace torneTec.Veos.Components.ComponentFoundation.Attributes
{
    /// <summary>Names an interface the component's parts provide to the container.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MultiPortProviderAttribute(Type portType) : Attribute
    {
        public Type PortType { get; } = portType;
    }

    /// <summary>Names an interface the component takes from the container.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MultiPortConsumerAttribute(Type portType) : Attribute
    {
        public Type PortType { get; } = portType;
    }
}

namespace torneTec.Veos.Components.ComponentFoundation.Exceptions
{
    public class PortNotProvidedException(Type portType) : Exception($"No component provides the port {portType.FullName}.");
}

namespace torneTec.Veos.Components.ComponentFoundation.Base
{
    /// <summary>A component: creates its parts, then connects to the ports of others.</summary>
    public abstract class ComponentBase
    {
        internal readonly List<object> Parts = new List<object>();

        protected ComponentContainer Container { get; private set; }

        protected abstract void CreateParts();

        protected abstract void ConnectRequiredInternal();

        protected T CreateIncludedComponentPart<T>() where T : new()
        {
            var part = new T();
            Parts.Add(part);
            return part;
        }

        internal void Attach(ComponentContainer container) => Container = container;

        internal void RunCreateParts() => CreateParts();

        internal void RunConnect() => ConnectRequiredInternal();
    }

    /// <summary>Registers each component's parts under the ports its MultiPortProvider attributes name, then connects the components.</summary>
    public class ComponentContainer
    {
        private readonly List<ComponentBase> components = new List<ComponentBase>();
        private readonly Dictionary<Type, object> ports = new Dictionary<Type, object>();

        public void Add(ComponentBase component)
        {
            component.Attach(this);
            components.Add(component);
        }

        public void CreateParts()
        {
            foreach (var component in components)
            {
                component.RunCreateParts();
                foreach (var port in component.GetType().GetCustomAttributes<MultiPortProviderAttribute>().Select(a => a.PortType))
                {
                    var part = component.Parts.FirstOrDefault(port.IsInstanceOfType);
                    if (part != null)
                    {
                        ports[port] = part;
                    }
                }
            }
        }

        public void Connect() => components.ForEach(c => c.RunConnect());

        public T GetProvidedComponentPart<T>() =>
            ports.TryGetValue(typeof(T), out var part) ? (T)part : throw new PortNotProvidedException(typeof(T));
    }
}
