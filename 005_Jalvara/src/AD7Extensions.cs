/*
 * Wraps the Visual Studio AD7 debugger COM interfaces in extension methods that turn
 * out-parameters, single-element arrays and HRESULT codes into plain return values and
 * enumerables. Five private nested classes fit each COM enumerator type (code contexts, bound
 * breakpoints, programs, frame infos, threads) to the EnumerableComCollection base by forwarding
 * Clone, Next, Reset and Skip to the wrapped enumerator. The public Enum* methods hand those
 * adapters out as IEnumerable sequences. Higher-level helpers chain the lower ones: a thread leads
 * to its program, a program to its process, a bound breakpoint to its resolution and code context,
 * and a code or document context to a CodeLocation. Failed HRESULTs go to
 * ErrorHandler.ThrowOnFailure or to NoFail, while the stepping helpers on a process report failure
 * as false.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Jalvara.VisualStudio;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Jalvara
{
    public static class AD7Extensions
    {
        /// <summary>
        /// Fits IEnumDebugCodeContexts2 to the EnumerableComCollection base; every override
        /// forwards to the enumerator passed in, not to a stored one, so the base decides which
        /// enumerator instance each call acts on.
        /// </summary>
        private sealed class CodeContextEnumerator : EnumerableComCollection<IEnumDebugCodeContexts2, IDebugCodeContext2>
        {
            public CodeContextEnumerator(IEnumDebugCodeContexts2 enumerator) : base(enumerator) { }


            public override int Clone(IEnumDebugCodeContexts2 enumerator, out IEnumDebugCodeContexts2 clone)
            {
                return enumerator.Clone(out clone);
            }

            public override int NextItems(IEnumDebugCodeContexts2 enumerator, uint count, IDebugCodeContext2[] items, out uint fetched)
            {
                uint fetch = 0;
                // The COM Next takes its fetched count by ref while the base's NextItems exposes
                // it as out, so a local started at zero bridges the two and the HRESULT is handed
                // back unchanged.
                var result = enumerator.Next(count, items, ref fetch);
                fetched = fetch;
                return result;
            }

            public override int Reset(IEnumDebugCodeContexts2 enumerator)
            {
                return enumerator.Reset();
            }

            public override int Skip(IEnumDebugCodeContexts2 enumerator, uint count)
            {
                return enumerator.Skip(count);
            }
        }
        /// <summary>
        /// Same forwarding pattern as the code context adapter, over bound breakpoints.
        /// </summary>
        private sealed class BoundBreakpointEnumerable : EnumerableComCollection<IEnumDebugBoundBreakpoints2, IDebugBoundBreakpoint2>
        {
            public BoundBreakpointEnumerable(IEnumDebugBoundBreakpoints2 enumerator) : base(enumerator) { }

            public override int Clone(IEnumDebugBoundBreakpoints2 enumerator, out IEnumDebugBoundBreakpoints2 clone)
            {
                return enumerator.Clone(out clone);
            }

            public override int NextItems(IEnumDebugBoundBreakpoints2 enumerator, uint count, IDebugBoundBreakpoint2[] items, out uint fetched)
            {
                uint fetch = 0;
                var result = enumerator.Next(count, items, ref fetch);
                fetched = fetch;
                return result;
            }

            public override int Reset(IEnumDebugBoundBreakpoints2 enumerator)
            {
                return enumerator.Reset();
            }

            public override int Skip(IEnumDebugBoundBreakpoints2 enumerator, uint count)
            {
                return enumerator.Skip(count);
            }
        }
        /// <summary>
        /// Same forwarding pattern, over the programs of a process.
        /// </summary>
        private sealed class ProgramEnumerator : EnumerableComCollection<IEnumDebugPrograms2, IDebugProgram2>
        {
            public ProgramEnumerator(IEnumDebugPrograms2 enumerator) : base(enumerator) { }

            public override int Clone(IEnumDebugPrograms2 enumerator, out IEnumDebugPrograms2 clone)
            {
                return enumerator.Clone(out clone);
            }

            public override int NextItems(IEnumDebugPrograms2 enumerator, uint count, IDebugProgram2[] items, out uint fetched)
            {
                uint fetch = 0;
                var result = enumerator.Next(count, items, ref fetch);
                fetched = fetch;
                return result;
            }

            public override int Reset(IEnumDebugPrograms2 enumerator)
            {
                return enumerator.Reset();
            }

            public override int Skip(IEnumDebugPrograms2 enumerator, uint count)
            {
                return enumerator.Skip(count);
            }
        }
        /// <summary>
        /// Unlike the other adapters, the items here are FRAMEINFO structs rather than COM
        /// interfaces, so each element is a value copy of the frame data filled in by Next.
        /// </summary>
        private sealed class FrameEnumerable : EnumerableComCollection<IEnumDebugFrameInfo2, FRAMEINFO>
        {
            public FrameEnumerable(IEnumDebugFrameInfo2 enumerator) : base(enumerator) { }

            public override int Clone(IEnumDebugFrameInfo2 enumerator, out IEnumDebugFrameInfo2 clone)
            {
                return enumerator.Clone(out clone);
            }

            public override int NextItems(IEnumDebugFrameInfo2 enumerator, uint count, FRAMEINFO[] items, out uint fetched)
            {
                uint fetch = 0;
                var result = enumerator.Next(count, items, ref fetch);
                fetched = fetch;
                return result;
            }

            public override int Reset(IEnumDebugFrameInfo2 enumerator)
            {
                return enumerator.Reset();
            }

            public override int Skip(IEnumDebugFrameInfo2 enumerator, uint count)
            {
                return enumerator.Skip(count);
            }
        }
        /// <summary>
        /// Same forwarding pattern, over threads of a program or process.
        /// </summary>
        private sealed class ThreadEnumerator : EnumerableComCollection<IEnumDebugThreads2, IDebugThread2>
        {
            public ThreadEnumerator(IEnumDebugThreads2 enumerator) : base(enumerator) { }

            public override int Clone(IEnumDebugThreads2 enumerator, out IEnumDebugThreads2 clone)
            {
                return enumerator.Clone(out clone);
            }

            public override int NextItems(IEnumDebugThreads2 enumerator, uint count, IDebugThread2[] items, out uint fetched)
            {
                uint fetch = 0;
                var result = enumerator.Next(count, items, ref fetch);
                fetched = fetch;
                return result;
            }

            public override int Reset(IEnumDebugThreads2 enumerator)
            {
                return enumerator.Reset();
            }

            public override int Skip(IEnumDebugThreads2 enumerator, uint count)
            {
                return enumerator.Skip(count);
            }
        }

        #region AD7
        /// <summary>
        /// Enumerates all the threads in this program.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IEnumerable<IDebugThread2> EnumThreads(this IDebugProgram2 program)
        {
            // ThrowOnFailure throws for a failed HRESULT before the null check runs; a call that
            // succeeds but hands back a null enumerator becomes an empty sequence instead of a
            // wrapper.
            ErrorHandler.ThrowOnFailure(program.EnumThreads(out var threads));

            return threads == null ? Enumerable.Empty<IDebugThread2>() : new ThreadEnumerator(threads);
        }

        /// <summary>
        /// Enumerates all the threads in this process.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IEnumerable<IDebugThread2> EnumThreads(this IDebugProcess2 process)
        {
            // The process overload wraps whatever enumerator the call returned, with no null
            // check.
            ErrorHandler.ThrowOnFailure(process.EnumThreads(out var threads));

            return new ThreadEnumerator(threads);
        }


        /// <summary>
        /// Enumerates all the bound breakpoints
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IEnumerable<IDebugBoundBreakpoint2> EnumBoundBreakpoints(this IDebugBreakpointBoundEvent2 boundEvent)
        {
            // E_FAIL is passed as an expected failure, so ThrowOnFailure returns it instead of
            // throwing; any other failing HRESULT still throws.
            int result = ErrorHandler.ThrowOnFailure(boundEvent.EnumBoundBreakpoints(out var breakpoints), VSConstants.E_FAIL);

            // Example: E_FAIL gives Succeeded false and an empty sequence, while S_OK gives a
            // wrapper over the returned enumerator.
            return ErrorHandler.Succeeded(result) ? new AD7Extensions.BoundBreakpointEnumerable(breakpoints) : Enumerable.Empty<IDebugBoundBreakpoint2>();
        }


        /// <summary>
        /// Example: one GUID-typed id and one of another type with equal dwProcessId fail both
        /// tests on the type comparison, so mixed id kinds are never equal.
        /// </summary>
        public static bool IsEqualTo(this AD_PROCESS_ID id1, AD_PROCESS_ID id2)
        {
            // When both ids are GUID-typed and their GUIDs match, they are equal. Otherwise only two
            // system ids (not GUID-typed) with the same dwProcessId are equal.
            if (id1.ProcessIdType == id2.ProcessIdType &&
                id1.ProcessIdType == (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_GUID &&
                id1.guidProcessId == id2.guidProcessId)
            {
                return true;
            }

            return id1.ProcessIdType == id2.ProcessIdType && id1.ProcessIdType != (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_GUID && id1.dwProcessId == id2.dwProcessId;
        }

        /// <summary>
        /// Breaking a thread is done by breaking the program that owns it, which in turn breaks the
        /// process, so every thread of that program is affected.
        /// </summary>
        public static void Break(this IDebugThread2 thread)
        {
            var program = thread.GetProgram();

            program.Break();
        }
        public static void Break(this IDebugProgram2 program)
        {
            // The process is fetched before any break is requested, so a failing GetProcess throws
            // with nothing interrupted yet.
            var process = program.GetProcess();

            // The program is asked to break first; if that call fails, ThrowOnFailure throws and
            // the process is never asked.
            ErrorHandler.ThrowOnFailure(program.CauseBreak());
            ErrorHandler.ThrowOnFailure(process.CauseBreak());
        }

        #region Process

        /// <summary>
        /// Gets the unique process id.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static AD_PROCESS_ID GetProcessId(this IDebugProcess2 process)
        {
            // AD7 getters fill a caller-supplied array; only PIF_PROCESS_ID is requested, so only
            // the ProcessId member of the returned struct is meant to carry data.
            var info = new PROCESS_INFO[1];
            ErrorHandler.ThrowOnFailure(process.GetInfo(enum_PROCESS_INFO_FIELDS.PIF_PROCESS_ID, info));
            return info[0].ProcessId;
        }
        /// <summary>
        /// Gets the AD7 process.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugProcess2 GetProcess(this IDebugProgram2 program)
        {
            // The call with an out argument binds to the COM interface method, not to this
            // parameterless extension, so there is no recursion.
            ErrorHandler.ThrowOnFailure(program.GetProcess(out var process));

            return process;
        }

        #endregion
        #region Resolved
        /// <summary>
        /// Gets the resolution of the AD7 breakpoint.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugBreakpointResolution2 GetResolved(this IDebugBreakpointEvent2 breakpointEvent)
        {
            // Resolves only the first bound breakpoint of the event, through Get; an event listing
            // no breakpoints makes Get throw ArgumentOutOfRangeException before any resolution is
            // asked for.
            breakpointEvent.Get().GetBreakpointResolution(out var res).NoFail();

            return res;
        }
        #endregion
        #region Breakpoint
        /// <summary>
        /// Gets the AD7 breakpoint.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugBoundBreakpoint2 Get(this IDebugBreakpointEvent2 breakpointEvent)
        {
            // A fresh enumerator is obtained on every call, so Get always reads from the start of
            // the list and ignores any breakpoints after the first.
            breakpointEvent.EnumBreakpoints(out var enumeration).NoFail();

            var result = new IDebugBoundBreakpoint2[1];
            uint fetched = 0;
            enumeration.Next((uint)result.Length, result, ref fetched).NoFail();

            // Zero fetched means the event's enumeration is empty, and that case is turned into an
            // ArgumentOutOfRangeException rather than a null result.
            if (fetched == 0)
                throw new ArgumentOutOfRangeException();

            return result[0];
        }
        /// <summary>
        /// Gets the number of AD7 breakpoints.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static uint Count(this IDebugBreakpointEvent2 breakpointEvent)
        {
            // The count comes straight from a fresh enumerator's GetCount; no items are fetched.
            breakpointEvent.EnumBreakpoints(out var enumeration).NoFail();
            enumeration.GetCount(out var value).NoFail();

            return value;
        }

        /// <summary>
        /// Enumerates the breakpoints that apply to this event.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IEnumerable<IDebugBoundBreakpoint2> EnumBreakpoints(this IDebugBreakpointEvent2 breakpointEvent)
        {
            // The inner call with an out argument is the interface method; this extension wraps
            // its enumerator so callers can use foreach or LINQ.
            breakpointEvent.EnumBreakpoints(out var enumeration).NoFail();

            return new AD7Extensions.BoundBreakpointEnumerable(enumeration);
        }

        #endregion
        #region Programs
        /// <summary>
        /// Gets the AD7 programs.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IEnumerable<IDebugProgram2> EnumPrograms(this IDebugProcess2 process)
        {
            // Any failure of the COM call throws before a wrapper is built.
            ErrorHandler.ThrowOnFailure(process.EnumPrograms(out var enumeration));

            return new AD7Extensions.ProgramEnumerator(enumeration);
        }
        #endregion

        /// <summary>
        /// Gets the AD7 breakpoint type.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static enum_BP_TYPE GetBreakpointType(this IDebugBreakpointResolution2 resolution)
        {
            // AD7 returns the type through a one-element array, whose only slot is read back.
            var type = new enum_BP_TYPE[1];
            resolution.GetBreakpointType(type).NoFail();

            return type[0];
        }

        /// <summary>
        /// Gets the AD7 breakpoint resolution info.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static BP_RESOLUTION_INFO GetResolutionInfo(this IDebugBreakpointResolution2 resolution, enum_BPRESI_FIELDS fields)
        {
            // The fields flags pick which members of BP_RESOLUTION_INFO the call fills; members
            // not requested keep their default values.
            var info = new BP_RESOLUTION_INFO[1];
            resolution.GetResolutionInfo(fields, info).NoFail();

            return info[0];
        }

        /// <summary>
        /// Continues all of the threads in this program.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void Continue(this IDebugProgram2 program)
        {
            // One Continue call per thread; the two-argument Continue here is the interface method
            // taking a thread, not this extension, and a null thread enumerator yields no calls at
            // all.
            foreach (var thread in program.EnumThreads())
                program.Continue(thread).NoFail();
        }
        /// <summary>
        /// Gets the document that this context represents.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugDocumentContext2 GetDocumentContext(this IDebugCodeContext2 context)
        {
            // The document context comes back through the out parameter; the HRESULT goes to
            // NoFail.
            context.GetDocumentContext(out var doc).NoFail();

            return doc;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugCodeContext2 EnumCodeContext(this IDebugDocumentContext2 context)
        {
            // Only the first code context is fetched; SetNextStatement relies on this to turn a
            // document position into a single code context.
            context.EnumCodeContexts(out var ctx).NoFail();
            var result = new IDebugCodeContext2[1];
            uint fetched = 0;
            ctx.Next(1, result, ref fetched).NoFail();

            // A document context with no code contexts, such as a line with no code, ends in
            // ArgumentOutOfRangeException.
            if (fetched == 0)
                throw new ArgumentOutOfRangeException();

            return result[0];
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IEnumerable<IDebugCodeContext2> EnumCodeContexts(this IDebugDocumentContext2 context)
        {
            // Unlike EnumCodeContext, this returns every code context the document context maps
            // to.
            context.EnumCodeContexts(out var ctx).NoFail();
            return new AD7Extensions.CodeContextEnumerator(ctx);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugCodeContext2 Seek(this IDebugDocumentContext2 context, int count)
        {
            // Single demands exactly one code context at the sought position and throws
            // InvalidOperationException for none or for more than one.
            context.Seek(count, out var seekedContext).NoFail();

            return seekedContext.EnumCodeContexts().Single();
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugMemoryContext2 Seek(this IDebugCodeContext2 context, int count)
        {
            // A negative count moves backward: its magnitude is subtracted.
            IDebugMemoryContext2 result;
            (count < 0 ? context.Subtract((ulong)-(long)count, out result) : context.Add((ulong)count, out result)).NoFail();
            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugDocumentContext2 GetAlternameDocumentContext(this IDebugCodeContext2 context)
        {
            // Only contexts that also implement IDebugCodeContext120A can report an alternate
            // document; any other context ends in InvalidCastException.
            if (!(context is IDebugCodeContext120A ctx))
                throw new InvalidCastException();

            // The out value is returned as given by the call.
            ctx.GetAlternateDocumentContext(out var res);
            return res;
        }
        /// <summary>
        /// Get the function name.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string GetName(this IDebugCodeContext2 context)
        {
            // The name is taken from the code context's own GetName through an out parameter.
            context.GetName(out var result).NoFail();
            return result;
        }
        /// <summary>
        /// Gets the language information at the given address.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static Guid GetLanguageInfo(this IDebugCodeContext2 context, out string name)
        {
            // Both ref arguments start empty, null for the name and Guid.Empty for the id, and the
            // call overwrites them.
            string languageName = default(string);
            var value = Guid.Empty;
            context.GetLanguageInfo(ref languageName, ref value).NoFail();

            name = languageName;
            return value;
        }

        /// <summary>
        /// Gets the language name at the given address.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string GetLanguageName(this IDebugCodeContext2 context)
        {
            // Makes its own GetLanguageInfo call and keeps only the name; when both name and id
            // are needed, GetLanguageInfo gets them in one call.
            string name = default(string);
            var value = Guid.Empty;
            context.GetLanguageInfo(ref name, ref value).NoFail();

            return name;
        }
        /// <summary>
        /// Gets the language id at the given address.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static Guid GetLanguageId(this IDebugCodeContext2 context)
        {
            // Also a separate GetLanguageInfo call, keeping only the id; IsCpp compares ids of
            // this kind.
            string name = default(string);
            var value = Guid.Empty;
            context.GetLanguageInfo(ref name, ref value).NoFail();

            return value;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static CodeLocation GetLocation(this IDebugBreakpointResolution2 resolution)
        {
            // Goes through GetCodeContext, so a resolution that is not a code breakpoint throws
            // InvalidOperationException here.
            return resolution.GetCodeContext().GetLocation();
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static CodeLocation GetLocation(this IDebugDocumentContext2 context)
        {
            // Builds the CodeLocation from the document context itself rather than from a code
            // context.
            return new CodeLocation(context);
        }
        /// <summary>
        /// Moves the thread's next statement to the start of a source location by translating it
        /// through the module's disassembly stream and applying it to the thread's current frame.
        /// </summary>
        public static void SetNextStatement(this IDebugThread2 thread, CodeLocation location)
        {
            // Takes the first code context of the location's document; EnumCodeContext throws if
            // the document maps to none.
            var code = location.Document.EnumCodeContext();
            thread.GetProgram(out var program).NoFail();
            // The disassembly stream is scoped to the whole module, so the seek below can land
            // anywhere in it, not only in the current function.
            const enum_DISASSEMBLY_STREAM_SCOPE scope = enum_DISASSEMBLY_STREAM_SCOPE.DSS_MODULE;
            program.GetDisassemblyStream(scope, code, out var stream).NoFail();
            // Seeking from the code context with offset 0 sets the stream's position to that
            // context's own instruction, which the next calls read back.
            stream.Seek(enum_SEEK_START.SEEK_START_CODECONTEXT, code, 0, 0).NoFail();
            // The frame is the first one the thread reports; it is null when the thread reports no
            // frames.
            var frame = thread.GetCurrentFrame();

            // The stream's current location is where the Seek above placed it.
            stream.GetCurrentLocation(out var locationId).NoFail();
            // The target handed to SetNextStatement is the code context the stream gives for that
            // location id, not the document's context itself.
            stream.GetCodeContext(locationId, out var target).NoFail();
            thread.SetNextStatement(frame, target).NoFail();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string GetUrlAndLoadAddress(this IDebugModule2 module, out ulong loadAddress)
        {
            // Both the URL and the load address are asked for in one GetInfo call by combining the
            // two field flags.
            var info = module.GetInfo(enum_MODULE_INFO_FIELDS.MIF_URL | enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS);
            loadAddress = info.m_addrLoadAddress;
            return info.m_bstrUrl;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static MODULE_INFO GetInfo(this IDebugModule2 module, enum_MODULE_INFO_FIELDS fields)
        {
            // One-element array filled by the module; only the members selected by the fields
            // flags carry data.
            var result = new MODULE_INFO[1];

            module.GetInfo(fields, result).NoFail();

            return result[0];
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string GetModuleUrl(this IDebugCodeContext2 context)
        {
            // Only CIF_MODULEURL is requested, so only bstrModuleUrl is read from the returned
            // struct.
            var result = context.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_MODULEURL);
            return result.bstrModuleUrl;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static CONTEXT_INFO GetInfo(this IDebugCodeContext2 context, enum_CONTEXT_INFO_FIELDS field)
        {
            // Same one-element array pattern as the module and frame GetInfo helpers.
            var result = new CONTEXT_INFO[1];

            context.GetInfo(field, result).NoFail();

            return result[0];
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsModuleUnload(this IDebugModuleLoadEvent2 loadEvent)
        {
            // The message is discarded; a load flag of false marks the event as an unload.
            loadEvent.GetModule(out var _, out var load);
            return !load;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugModule2 GetModule(this IDebugModuleLoadEvent2 loadEvent)
        {
            // Both the message and the load flag are discarded, leaving only the module.
            return loadEvent.GetModule(out var _, out var _);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugModule2 GetModule(this IDebugModuleLoadEvent2 loadEvent, out string message, out bool load)
        {
            string result = default(string);
            int loaded = default(int);
            // The COM call reports the load flag as an int through a ref parameter, started at
            // zero.
            loadEvent.GetModule(out var module, ref result, ref loaded).NoFail();

            message = result;
            // Convert.ToBoolean maps any nonzero int to true, so 1 gives true and 0 gives false.
            load = Convert.ToBoolean(loaded);

            return module;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugBreakpointResolution2 GetBreakpointResolution(this IDebugBoundBreakpoint2 breakpoint)
        {
            // The resolution comes back through the out parameter; the HRESULT goes to NoFail.
            breakpoint.GetBreakpointResolution(out var resolution).NoFail();
            return resolution;
        }
        /// <summary>
        /// Chains bound breakpoint, resolution and code context, so non-code breakpoints throw
        /// InvalidOperationException here.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static CodeLocation GetLocation(this IDebugBoundBreakpoint2 breakpoint)=> breakpoint.GetCodeContext().GetLocation();
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static CodeLocation GetLocation(this IDebugCodeContext2 context)=> new CodeLocation(context);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugCodeContext2 GetCodeContext(this IDebugBoundBreakpoint2 breakpoint)
        {
            // The HRESULT of this lookup goes to NoFail before the code context is pulled from the
            // resolution.
            breakpoint.GetBreakpointResolution(out var resolution).NoFail();
            return resolution.GetCodeContext();
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugCodeContext2  GetCodeContext(this IDebugBreakpointResolution2 resolution)
        {
            // Only the location member is requested, since that is all the code context lookup
            // reads.
            var location = resolution.GetResolutionInfo(enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION);
            var type = location.bpResLocation;

            // Only code breakpoints carry a code context in this union; any other type, such as a
            // data breakpoint, throws InvalidOperationException.
            if (type.bpType != (uint)enum_BP_TYPE.BPT_CODE)
                throw new System.InvalidOperationException();

            // For a code breakpoint unionmember1 holds an interface pointer, which
            // Marshal.GetTypedObjectForIUnknown turns into a managed IDebugCodeContext2.
            return (IDebugCodeContext2)System.Runtime.InteropServices.Marshal.GetTypedObjectForIUnknown(location.bpResLocation.unionmember1, typeof(IDebugCodeContext2));
        }



        /// <summary>
        /// True only for the three language ids LanguageIds.Cpp, LanguageIds.C and
        /// LanguageIds.MCpp; any other id, including Guid.Empty, gives false.
        /// </summary>
        private static bool IsCpp(this Guid lang)
        {
            return lang == LanguageIds.Cpp || lang == LanguageIds.C || lang == LanguageIds.MCpp;
        }
        public static bool IsCpp(this IDebugStackFrame2 context)
        {
            // The language name is discarded; only the id decides the result.
            var id = context.GetLanguageInfo(out var _);
            return IsCpp(id);
        }
        public static bool IsCpp(this IDebugCodeContext2 context)
        {
            // Same id test as the frame overload, but read from a code context.
            var id = context.GetLanguageInfo(out var _);
            return IsCpp(id);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static uint GetStartLine(this IDebugDocumentContext2 doc)
        {
            // GetStatementRange fills both arrays, so both are supplied even though only the start
            // line is read.
            var start = new TEXT_POSITION[1];
            var end = new TEXT_POSITION[1];
            doc.GetStatementRange(start, end).NoFail();

            return start[0].dwLine;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static uint GetEndLine(this IDebugDocumentContext2 doc)
        {
            // Makes its own GetStatementRange call; reading both lines this way takes two calls.
            var start = new TEXT_POSITION[1];
            var end = new TEXT_POSITION[1];
            doc.GetStatementRange(start, end).NoFail();

            return end[0].dwLine;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string GetFilePath(this IDebugDocumentContext2 doc)
        {
            // GN_FILENAME asks the document context for its file name form.
            doc.GetName(enum_GETNAME_TYPE.GN_FILENAME, out var path).NoFail();
            return path;
        }

        /// <summary>
        /// Gets a enumable collection over the frames on this thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IEnumerable<IDebugStackFrame2> EnumFrames(this IDebugThread2 thread)
        {
            // FIF_FRAME requests only the frame pointer; the underlying EnumFrameInfo call runs
            // immediately, while the Select projection runs lazily when the sequence is
            // enumerated.
            return thread.EnumFrameInfo(enum_FRAMEINFO_FLAGS.FIF_FRAME).Select(x => x.m_pFrame);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IEnumerable<FRAMEINFO> EnumFrameInfo(this IDebugThread2 thread, enum_FRAMEINFO_FLAGS flags, uint radix = 0)
        {
            // Radix defaults to 0 and is passed through unchanged; the flags decide which
            // FRAMEINFO members are filled.
            thread.EnumFrameInfo(flags, radix, out var frames).NoFail();

            // A null frame enumerator becomes an empty sequence, so callers such as
            // GetCurrentFrame never see null here.
            return  frames != null ? new AD7Extensions.FrameEnumerable(frames) : Enumerable.Empty<FRAMEINFO>();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static FRAMEINFO GetInfo(this IDebugStackFrame2 frame, enum_FRAMEINFO_FLAGS flag, uint radix = 0)
        {
            // One-element array filled by the frame; only members selected by the flag are meant
            // to carry data.
            var info = new FRAMEINFO[1];
            frame.GetInfo(flag, radix, info).NoFail();

            return info[0];
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static Guid GetLanguageInfo(this IDebugStackFrame2 frame, out string name)
        {
            // Both ref arguments start empty and are overwritten by the frame's GetLanguageInfo.
            var languageName = default(string);
            var value = Guid.Empty;
            frame.GetLanguageInfo(ref languageName, ref value).NoFail();

            name = languageName;
            return value;
        }

        /// <summary>
        /// Gets the stop frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDebugStackFrame2 GetCurrentFrame(this IDebugThread2 thread)
        {
            // On a thread with no frames, FirstOrDefault yields a default FRAMEINFO whose m_pFrame
            // is null, so null is returned instead of an exception.
            return thread.EnumFrameInfo(enum_FRAMEINFO_FLAGS.FIF_FRAME).FirstOrDefault().m_pFrame;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static THREADPROPERTIES GetThreadProperties(this IDebugThread2 thread, enum_THREADPROPERTY_FIELDS fields)
        {
            // One-element array; only the members selected by the fields flags are meant to carry
            // data.
            var result = new THREADPROPERTIES[1];
            thread.GetThreadProperties(fields, result).NoFail();

            return result[0];
        }

        /// <summary>
        /// Gets the current location of this thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string GetCurrentLocation(this IDebugThread2 thread)
        {
            // Only TPF_LOCATION is requested, so only bstrLocation is read.
            var property = thread.GetThreadProperties(enum_THREADPROPERTY_FIELDS.TPF_LOCATION);
            return property.bstrLocation;
        }

        /// <summary>
        /// The out-parameter call is the interface method; Break, Step and the thread stepping
        /// helpers all go through this extension.
        /// </summary>
        public static IDebugProgram2 GetProgram(this IDebugThread2 thread)
        {
            thread.GetProgram(out var program).NoFail();
            return program;
        }

        public static bool Step(this IDebugProcess2 process, IDebugThread2 thread, enum_STEPKIND kind, enum_STEPUNIT unit)
        {
            // Stepping through a process needs IDebugProcess3; a process without it returns false
            // without throwing.
            if (!(process is IDebugProcess3 proc3))
                return false;

            // A failing HRESULT becomes false instead of an exception, unlike the program and
            // thread variants below.
            return ErrorHandler.Succeeded(proc3.Step(thread, kind, unit));
        }
        /// <summary>
        /// The four process variants differ only in the step kind and return the bool from Step.
        /// </summary>
        public static bool StepInto(this IDebugProcess2 process, IDebugThread2 thread, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT) => process.Step(thread, enum_STEPKIND.STEP_INTO, unit);
        public static bool StepOut(this IDebugProcess2 process, IDebugThread2 thread, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT) => process.Step(thread, enum_STEPKIND.STEP_OUT, unit);
        public static bool StepOver(this IDebugProcess2 process, IDebugThread2 thread, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT) => process.Step(thread, enum_STEPKIND.STEP_OVER, unit);
        public static bool StepBackward(this IDebugProcess2 process, IDebugThread2 thread, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT) => process.Step(thread, enum_STEPKIND.STEP_BACKWARDS, unit);
        /// <summary>
        /// The program variants call the interface's Step directly and hand its HRESULT to NoFail
        /// instead of returning a result.
        /// </summary>
        public static void StepInto(this IDebugProgram2 program, IDebugThread2 thread, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT) => program.Step(thread, enum_STEPKIND.STEP_INTO, unit).NoFail();
        public static void StepOut(this IDebugProgram2 program, IDebugThread2 thread, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT) => program.Step(thread, enum_STEPKIND.STEP_OUT, unit).NoFail();
        public static void StepOver(this IDebugProgram2 program, IDebugThread2 thread, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT) => program.Step(thread, enum_STEPKIND.STEP_OVER, unit).NoFail();
        public static void StepBackward(this IDebugProgram2 program, IDebugThread2 thread, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT) => program.Step(thread, enum_STEPKIND.STEP_BACKWARDS, unit).NoFail();
        /// <summary>
        /// With no arguments this steps over one statement; the program is looked up again on every
        /// call.
        /// </summary>
        public static void Step(this IDebugThread2 thread, enum_STEPKIND kind = enum_STEPKIND.STEP_OVER, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT)
        {
            var program = thread.GetProgram();
            program.Step(thread, kind, unit).NoFail();
        }
        /// <summary>
        /// The four thread variants pick the step kind and pass through Step, so each one looks up
        /// the program first.
        /// </summary>
        public static void StepInto(this IDebugThread2 thread, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT) => thread.Step(enum_STEPKIND.STEP_INTO, unit);
        public static void StepOut(this IDebugThread2 thread, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT) => thread.Step(enum_STEPKIND.STEP_OUT, unit);
        public static void StepOver(this IDebugThread2 thread, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT) => thread.Step(enum_STEPKIND.STEP_OVER, unit);
        public static void StepBackward(this IDebugThread2 thread, enum_STEPUNIT unit = enum_STEPUNIT.STEP_STATEMENT) => thread.Step(enum_STEPKIND.STEP_BACKWARDS, unit);
        #endregion

    }
}
