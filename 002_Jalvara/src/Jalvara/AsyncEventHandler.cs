/*
 * Declares event handler delegates that return a Task, so whoever raises the event can await the
 * handlers.
 */
using System;
using System.Threading.Tasks;

namespace Jalvara;

public delegate Task AsyncEventHandler(object sender, EventArgs args);
public delegate Task AsyncEventHandler<in TEvent>(object sender, TEvent args) where TEvent : EventArgs;
