/*
 * Checks reflection helpers, weak event delivery and caches, service lookup and platform
 * detection. The small nested types C1 to C3, IShape and G give the reflection facts known shapes:
 * a three-level override chain, an interface property and overloaded generic methods. The handler
 * counters are a static field and an instance field, so the weak event fact can count deliveries
 * to each kind of handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using System.Security;
using Xunit;

namespace Jalvara.Tests;

public class ReflectionAndEventTests
{
    public class C1 { public virtual int P => 1; public int Q => 2; }
    public class C2 : C1 { public override int P => 3; }
    public class C3 : C2 { public override int P => 4; }
    public interface IShape { int Sides { get; } }
    public class G { public void Foo<T>() { } public void Foo<T, U>() { } public void Out(out int x) => x = 0; }

    [Fact]
    public void PropertyLookups_TopDownKeepsOnlyTheMostDerivedOverride()
    {
        // TopDown lists base declarations first and keeps an overridden property only once, from
        // its most derived declaration: Q from C1, then P from C3, with C2's override dropped.
        var props = typeof(C3).GetInstanceProperties(BindingFlags.Public, HierarchyOrder.TopDown).ToArray();
        Assert.Equal(new[] { typeof(C1), typeof(C3) }, props.Select(p => p.DeclaringType));
        Assert.Equal(new[] { "Q", "P" }, props.Select(p => p.Name));

        // Interfaces work too: IShape yields its one property.
        Assert.Equal("Sides", Assert.Single(typeof(IShape).GetInstanceProperties(BindingFlags.Public, HierarchyOrder.TopDown)).Name);
        // A single lookup by name also returns the most derived override.
        Assert.Equal(typeof(C3), typeof(C3).GetInstanceProperty("P", BindingFlags.Public).DeclaringType);
    }

    [Fact]
    public void TypeFacts_AncestryGenericMethodsAndShapes()
    {
        // The third argument decides whether a type counts as an instance of itself: false
        // excludes Exception against Exception, and true includes it.
        Assert.True(Extensions.IsInstanceOfType(typeof(ArgumentNullException), typeof(Exception), false));
        Assert.False(Extensions.IsInstanceOfType(typeof(Exception), typeof(Exception), false));
        Assert.True(Extensions.IsInstanceOfType(typeof(Exception), typeof(Exception), true));
        Assert.False(Extensions.IsInstanceOfType(typeof(string), typeof(Exception), true));

        var fooT = typeof(G).GetMethods().Single(m => m.Name == "Foo" && m.GetGenericArguments().Length == 1);
        // Methods can be picked by their generic arguments or just by how many there are; Foo<T>
        // and Foo<T, U> are told apart either way.
        Assert.Same(fooT, Assert.Single(typeof(G).GetInstanceGenericMethods("Foo", fooT.GetGenericArguments())));
        Assert.Equal(2, typeof(G).GetInstanceGenericMethods("Foo", 2).Single().GetGenericArguments().Length);
        Assert.True(Extensions.SequenceEqual(new[] { typeof(int) }, new[] { typeof(int) }));

        Assert.True(typeof(DateTime).IsStruct());
        // Primitives such as int do not count as structs, unlike DateTime.
        Assert.False(typeof(int).IsStruct());
        Assert.True(typeof(int?).IsNullable(out var underlying) && underlying == typeof(int));
        // Floating types count as numbers only when includeFloating is set.
        Assert.False(typeof(double).IsNumber());
        Assert.True(typeof(double).IsNumber(includeFloating: true));
        // The element type comes back through the out list, here int for List<int>.
        Assert.True(typeof(List<int>).IsEnumerable(out var items) && items.Single() == typeof(int));
        Assert.Equal("Length", System.Linq.Extensions.GetMemberName<string, int>(s => s.Length));
        Assert.True(typeof(G).GetMethod("Out")!.GetParameters()[0].IsOut());
        Assert.EndsWith("Jalvara.dll", typeof(Utils).GetAssemblyLocation());
        Assert.Contains(typeof(Utils), typeof(Utils).Assembly.SafeGetTypes());
    }

    private static int s_staticCalls;
    private static void StaticHandler(object? sender, EventArgs e) => s_staticCalls++;
    private int instanceCalls;
    private void InstanceHandler(object? sender, EventArgs e) => instanceCalls++;

    [Fact]
    public void WeakEventManager_DeliversToStaticInstanceAndClosureHandlers()
    {
        // The static counter is reset because static state lives on between facts.
        s_staticCalls = 0;
        int closureCalls = 0;
        var manager = new WeakEventManager();
        manager.AddHandler(StaticHandler);
        manager.AddHandler(InstanceHandler);
        manager.AddHandler((s, e) => closureCalls++);

        manager.DeliverEvent(this, EventArgs.Empty);
        manager.DeliverEvent(this, EventArgs.Empty);
        // Each kind of handler, static, instance and closure, gets both deliveries.
        Assert.Equal((2, 2, 2), (s_staticCalls, instanceCalls, closureCalls));

        // Removal is by delegate; the closure was never stored, so it stays registered and only
        // its count rises.
        manager.Remove(StaticHandler);
        manager.Remove(InstanceHandler);
        manager.DeliverEvent(this, EventArgs.Empty);
        Assert.Equal((2, 2, 3), (s_staticCalls, instanceCalls, closureCalls));
    }

    [Fact]
    public void WeakCaches_CreateOnceWhileHeld()
    {
        WeakReference<List<int>> weak = null!;
        // The second call must return the instance the first call put in the ref while first still
        // holds it.
        var first = SW.GetTarget(ref weak);
        Assert.Same(first, SW.GetTarget(ref weak));

        WeakReference<string> cache = null!;
        int made = 0;
        // The factory runs once: the second call finds the value still held by value and reuses
        // it, so made stays 1.
        var value = Utils.GetReference(ref cache, () => "v" + made++);
        Assert.Same(value, Utils.GetReference(ref cache, () => "v" + made++));
        Assert.Equal(1, made);
    }

    [Fact]
    public void EventHandlerInvoke_PassesTheSender()
    {
        object? sender = null;
        EventHandler? handler = (s, e) => sender = s;
        // Invoke with only a sender must pass that sender through to the handler.
        handler.Invoke(this);
        Assert.Same(this, sender);
    }

    [Fact]
    public void GetService_RequiredServiceMissing_Throws()
    {
        var services = new ServiceContainer();
        services.AddService(typeof(List<int>), new List<int> { 1 });

        // A registered service comes back typed; a missing one gives null unless required, in
        // which case the call throws ServiceNotFoundException.
        Assert.Single(services.GetService<List<int>>(required: true));
        Assert.Null(services.GetService<SecureString>());
        Assert.Throws<ServiceNotFoundException>(() => services.GetService<SecureString>(required: true));
    }

    [Fact]
    public void PlatformFacts_MatchTheRuntime()
    {
        // Each platform flag is checked against the runtime's own OperatingSystem answer, so the
        // fact holds on any host, and IsCygwin is expected false.
        Assert.Equal(OperatingSystem.IsWindows(), Environment.OSVersion.IsWin32());
        Assert.Equal(!OperatingSystem.IsWindows(), Environment.OSVersion.IsUnix());
        Assert.False(Environment.OSVersion.IsCygwin());
        Assert.Equal(OperatingSystem.IsWindows(), PlatformAbstraction.Instance.IsWin32);
        Assert.Equal(OperatingSystem.IsMacOS(), Utils.OSPlatform.IsOsX);
        Assert.Equal(OperatingSystem.IsLinux(), Utils.OSPlatform.IsLinux);
        Assert.Equal(OperatingSystem.IsWindows(), Utils.OSPlatform.IsWindows);
    }
}
