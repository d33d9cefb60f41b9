// Stand-in for the Visual Studio debugger engine API (Microsoft.VisualStudio.Debugger.Engine:
// Microsoft.VisualStudio.Debugger and its .CallStack, .Clr, .Evaluation and
// .Evaluation.ClrCompilation namespaces), which no package registry serves. It has only the
// members the package calls. The debugger is a host program that is not present here: GetProcesses
// gives no processes, work lists run their queued work when BeginExecution is called and can be
// cancelled, and custom messages go nowhere. On a machine with Visual Studio the real assembly
// takes its place.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;

namespace Microsoft.VisualStudio.Debugger
{
    /// <summary>
    /// The routine a debugger operation calls with its result when it completes.
    /// </summary>
    public delegate void DkmCompletionRoutine<TResult>(TResult result);

    /// <summary>
    /// A process the debugger holds.
    /// </summary>
    public class DkmProcess
    {
        private readonly DkmThread[] threads;

        internal DkmProcess(LivePartData livePart, bool isNativeDebuggingEnabled, DkmTransportConnection connection, DkmThread[] threads)
        {
            this.LivePart = livePart;
            this.IsNativeDebuggingEnabled = isNativeDebuggingEnabled;
            this.Connection = connection;
            this.threads = threads;
        }

        /// <summary>
        /// The live part of a running process; dump targets have none.
        /// </summary>
        public class LivePartData
        {
            internal LivePartData(int id)
            {
                this.Id = id;
            }

            /// <summary>
            /// The system id of the process.
            /// </summary>
            public int Id { get; }
        }

        /// <summary>
        /// The live part of the process, or null when the process is not live.
        /// </summary>
        public LivePartData LivePart { get; }

        /// <summary>
        /// Whether the native debug engine is attached to the process.
        /// </summary>
        public bool IsNativeDebuggingEnabled { get; }

        /// <summary>
        /// The connection to the machine the process runs on.
        /// </summary>
        public DkmTransportConnection Connection { get; }

        /// <summary>
        /// Gets the processes the debugger holds. No debugger runs here, so it holds none.
        /// </summary>
        public static DkmProcess[] GetProcesses()
        {
            return new DkmProcess[0];
        }

        /// <summary>
        /// Gets the threads of the process.
        /// </summary>
        public DkmThread[] GetThreads()
        {
            return (DkmThread[])this.threads.Clone();
        }
    }

    /// <summary>
    /// A thread of a debugged process.
    /// </summary>
    public class DkmThread
    {
        private readonly DkmStackWalkFrame topStackFrame;

        internal DkmThread(DkmStackWalkFrame topStackFrame)
        {
            this.topStackFrame = topStackFrame;
        }

        /// <summary>
        /// Gets the frame at the top of the thread's call stack.
        /// </summary>
        public DkmStackWalkFrame GetTopStackFrame()
        {
            return this.topStackFrame;
        }
    }

    /// <summary>
    /// The connection between the IDE and the machine a debugged process runs on.
    /// </summary>
    public class DkmTransportConnection
    {
        internal DkmTransportConnection()
        {
        }
    }

    /// <summary>
    /// The result a work list passes to its completion routine.
    /// </summary>
    public struct DkmWorkListCompletionResult
    {
    }

    /// <summary>
    /// A list of debugger work items that runs when BeginExecution is called.
    /// </summary>
    public class DkmWorkList
    {
        private readonly Queue<Action> work = new Queue<Action>();
        private readonly DkmCompletionRoutine<DkmWorkListCompletionResult> completionRoutine;
        private bool cancelled;

        private DkmWorkList(DkmCompletionRoutine<DkmWorkListCompletionResult> completionRoutine)
        {
            this.completionRoutine = completionRoutine;
        }

        /// <summary>
        /// Creates an empty work list. The completion routine, if any, is called once all work
        /// has run.
        /// </summary>
        public static DkmWorkList Create(DkmCompletionRoutine<DkmWorkListCompletionResult> completionRoutine)
        {
            return new DkmWorkList(completionRoutine);
        }

        internal void Add(Action item)
        {
            lock (this.work)
            {
                this.work.Enqueue(item);
            }
        }

        /// <summary>
        /// Runs the queued work in order, then calls the completion routine, unless the list is
        /// cancelled first.
        /// </summary>
        public void BeginExecution()
        {
            while (true)
            {
                Action item;
                lock (this.work)
                {
                    if (this.cancelled || this.work.Count == 0)
                        break;
                    item = this.work.Dequeue();
                }

                item();
            }

            bool complete;
            lock (this.work)
            {
                complete = !this.cancelled;
            }

            if (complete)
                this.completionRoutine?.Invoke(new DkmWorkListCompletionResult());
        }

        /// <summary>
        /// Drops the work that has not run yet; the completion routine is not called.
        /// </summary>
        public void Cancel()
        {
            lock (this.work)
            {
                this.cancelled = true;
                this.work.Clear();
            }
        }
    }

    /// <summary>
    /// A message sent between the package and debugger components.
    /// </summary>
    public class DkmCustomMessage
    {
        private DkmCustomMessage()
        {
        }

        /// <summary>
        /// Creates a message for the components of the given process.
        /// </summary>
        public static DkmCustomMessage Create(DkmTransportConnection connection, DkmProcess process, Guid sourceId, int messageCode, object parameter1, object parameter2)
        {
            return new DkmCustomMessage();
        }

        /// <summary>
        /// Sends the message down to the lower debugger components.
        /// </summary>
        public void SendLower()
        {
            // No debugger components run below the IDE here, so the message goes nowhere.
        }
    }
}

namespace Microsoft.VisualStudio.Debugger.CallStack
{
    /// <summary>
    /// A frame met while walking a thread's call stack.
    /// </summary>
    public class DkmStackWalkFrame
    {
        internal DkmStackWalkFrame(DkmRuntimeInstance runtimeInstance, DkmProcess process, DkmThread thread, DkmInstructionAddress instructionAddress)
        {
            this.RuntimeInstance = runtimeInstance;
            this.Process = process;
            this.Thread = thread;
            this.InstructionAddress = instructionAddress;
        }

        /// <summary>
        /// The runtime the frame's code belongs to.
        /// </summary>
        public DkmRuntimeInstance RuntimeInstance { get; }

        /// <summary>
        /// The process of the frame.
        /// </summary>
        public DkmProcess Process { get; }

        /// <summary>
        /// The thread of the frame.
        /// </summary>
        public DkmThread Thread { get; }

        /// <summary>
        /// The address of the frame's current instruction.
        /// </summary>
        public DkmInstructionAddress InstructionAddress { get; }
    }

    /// <summary>
    /// A stack frame as the IDE shows it.
    /// </summary>
    public class DkmStackFrame : DkmStackWalkFrame
    {
        internal DkmStackFrame(DkmRuntimeInstance runtimeInstance, DkmProcess process, DkmThread thread, DkmInstructionAddress instructionAddress)
            : base(runtimeInstance, process, thread, instructionAddress)
        {
        }

        /// <summary>
        /// Gets the debugger frame behind an automation stack frame. With no debugger here, no
        /// automation frame has one.
        /// </summary>
        public static DkmStackFrame ExtractFromDTEObject(EnvDTE.StackFrame dteFrame)
        {
            throw new ArgumentException("The object is not a stack frame of this debugger.", nameof(dteFrame));
        }
    }

    /// <summary>
    /// A runtime, such as the CLR, running in a debugged process.
    /// </summary>
    public class DkmRuntimeInstance
    {
        internal DkmRuntimeInstance()
        {
        }
    }

    /// <summary>
    /// An instruction address in a debugged process.
    /// </summary>
    public class DkmInstructionAddress
    {
        internal DkmInstructionAddress()
        {
        }
    }
}

namespace Microsoft.VisualStudio.Debugger.Clr
{
    /// <summary>
    /// A CLR runtime running in a debugged process.
    /// </summary>
    public class DkmClrRuntimeInstance : DkmRuntimeInstance
    {
        internal DkmClrRuntimeInstance()
        {
        }
    }

    /// <summary>
    /// An IL offset in a managed method.
    /// </summary>
    public class DkmClrInstructionAddress : DkmInstructionAddress
    {
        internal DkmClrInstructionAddress()
        {
        }
    }
}

namespace Microsoft.VisualStudio.Debugger.Evaluation
{
    /// <summary>
    /// Options of an expression evaluation.
    /// </summary>
    [Flags]
    public enum DkmEvaluationFlags
    {
        None = 0x0,
        NoSideEffects = 0x4,
        ForceEvaluationNow = 0x40,
        ForceRealFuncEval = 0x100,
        NoToString = 0x400,
        NoFormatting = 0x800,
        NoExpansion = 0x10000,
    }

    /// <summary>
    /// Options of function evaluations made while evaluating.
    /// </summary>
    [Flags]
    public enum DkmFuncEvalFlags
    {
        None = 0x0,
    }

    /// <summary>
    /// Identifies a compiler by its vendor and language.
    /// </summary>
    public struct DkmCompilerId
    {
        private readonly Guid vendorId;
        private readonly Guid languageId;

        public DkmCompilerId(Guid vendorId, Guid languageId)
        {
            this.vendorId = vendorId;
            this.languageId = languageId;
        }
    }

    /// <summary>
    /// A language that expressions are written in.
    /// </summary>
    public class DkmLanguage
    {
        private readonly string name;
        private readonly DkmCompilerId id;

        private DkmLanguage(string name, DkmCompilerId id)
        {
            this.name = name;
            this.id = id;
        }

        /// <summary>
        /// Creates the language with the given name and compiler.
        /// </summary>
        public static DkmLanguage Create(string name, DkmCompilerId id)
        {
            return new DkmLanguage(name, id);
        }
    }

    /// <summary>
    /// An expression to evaluate, in a language.
    /// </summary>
    public class DkmLanguageExpression
    {
        private readonly DkmLanguage language;
        private readonly DkmEvaluationFlags flags;
        private readonly string text;

        private DkmLanguageExpression(DkmLanguage language, DkmEvaluationFlags flags, string text)
        {
            this.language = language;
            this.flags = flags;
            this.text = text;
        }

        /// <summary>
        /// Creates an expression from its text.
        /// </summary>
        public static DkmLanguageExpression Create(DkmLanguage language, DkmEvaluationFlags flags, string text, object dataItem)
        {
            return new DkmLanguageExpression(language, flags, text);
        }
    }

    /// <summary>
    /// The result of evaluating an expression or a local.
    /// </summary>
    public abstract class DkmEvaluationResult
    {
        internal DkmEvaluationResult()
        {
        }
    }

    /// <summary>
    /// The result of an evaluation that succeeded.
    /// </summary>
    public class DkmSuccessEvaluationResult : DkmEvaluationResult
    {
        internal DkmSuccessEvaluationResult()
        {
        }
    }

    /// <summary>
    /// What EvaluateExpression passes to its completion routine.
    /// </summary>
    public struct DkmEvaluateExpressionAsyncResult
    {
        internal DkmEvaluateExpressionAsyncResult(DkmEvaluationResult resultObject)
        {
            this.ResultObject = resultObject;
        }

        /// <summary>
        /// The result of the evaluation, or null when there is none.
        /// </summary>
        public DkmEvaluationResult ResultObject { get; }
    }

    /// <summary>
    /// A session of inspections in a debugged process.
    /// </summary>
    public class DkmInspectionSession
    {
        private DkmProcess process;

        private DkmInspectionSession(DkmProcess process)
        {
            this.process = process;
        }

        /// <summary>
        /// Opens a session in the process.
        /// </summary>
        public static DkmInspectionSession Create(DkmProcess process, object dataItem)
        {
            return new DkmInspectionSession(process);
        }

        /// <summary>
        /// Closes the session, letting go of its process.
        /// </summary>
        public void Close()
        {
            this.process = null;
        }
    }

    /// <summary>
    /// The context an expression is evaluated in: session, runtime, thread, options and language.
    /// </summary>
    public class DkmInspectionContext
    {
        private DkmInspectionContext()
        {
        }

        /// <summary>
        /// Creates an inspection context.
        /// </summary>
        public static DkmInspectionContext Create(DkmInspectionSession session, DkmRuntimeInstance runtimeInstance, DkmThread thread, uint timeout, DkmEvaluationFlags evaluationFlags, DkmFuncEvalFlags funcEvalFlags, uint radix, DkmLanguage language, object returnValue)
        {
            return new DkmInspectionContext();
        }

        /// <summary>
        /// Queues the evaluation of the expression in the frame on the work list. No debugger
        /// evaluates it here, so the routine gets no result object.
        /// </summary>
        public void EvaluateExpression(DkmWorkList workList, DkmLanguageExpression expression, DkmStackWalkFrame stackFrame, DkmCompletionRoutine<DkmEvaluateExpressionAsyncResult> completionRoutine)
        {
            workList.Add(() => completionRoutine(new DkmEvaluateExpressionAsyncResult(null)));
        }

        /// <summary>
        /// Gets the query for the locals at the IL offset. No compiler is here to describe them,
        /// so the query knows no locals.
        /// </summary>
        public DkmCompiledClrLocalsQuery GetClrLocalVariableQuery(DkmClrInstructionAddress instructionAddress, bool argumentsOnly)
        {
            return new DkmCompiledClrLocalsQuery(new string[0]);
        }
    }
}

namespace Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation
{
    /// <summary>
    /// The IL context of a managed frame, which local values are read in.
    /// </summary>
    public class DkmILContext
    {
        private DkmILContext()
        {
        }

        /// <summary>
        /// Creates the IL context of the frame.
        /// </summary>
        public static DkmILContext Create(DkmStackWalkFrame stackFrame, object dataItem)
        {
            return new DkmILContext();
        }
    }

    /// <summary>
    /// What GetLocalValues passes to its completion routine.
    /// </summary>
    public struct DkmGetLocalValuesAsyncResult
    {
        internal DkmGetLocalValuesAsyncResult(DkmEvaluationResult[] items)
        {
            this.Items = items;
        }

        /// <summary>
        /// The evaluated locals.
        /// </summary>
        public DkmEvaluationResult[] Items { get; }
    }

    /// <summary>
    /// The locals of a managed method at an IL offset.
    /// </summary>
    public class DkmCompiledClrLocalsQuery
    {
        internal DkmCompiledClrLocalsQuery(IList<string> localNames)
        {
            this.LocalInfo = new ReadOnlyCollection<string>(localNames);
        }

        /// <summary>
        /// The names of the locals.
        /// </summary>
        public ReadOnlyCollection<string> LocalInfo { get; }

        /// <summary>
        /// Queues the evaluation of count locals from start on the work list. No debugger
        /// evaluates them here, so the routine gets no values.
        /// </summary>
        public void GetLocalValues(DkmWorkList workList, DkmInspectionContext inspectionContext, DkmILContext ilContext, int startIndex, int count, DkmCompletionRoutine<DkmGetLocalValuesAsyncResult> completionRoutine)
        {
            workList.Add(() => completionRoutine(new DkmGetLocalValuesAsyncResult(new DkmEvaluationResult[0])));
        }
    }
}
