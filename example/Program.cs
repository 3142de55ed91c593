/*
 * Plays the library's caller (the e-mail add-in, or its gateway process): example <uuid> [gateway].
 * It starts the wrapper, then reads lines "method [argument]" and calls that public method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TelriRia;

namespace Example
{
    /// <summary>
    /// Receives the wrapper's events when it runs as the gateway and prints one line for each, with
    /// every property or setting written as key=value.
    /// </summary>
    class PrintingObserver : MELMEFENApiObserverWrapper
    {
        public void signedOut() { Console.WriteLine("observer: signedOut"); }
        public void contactProperties(int id, Dictionary<String, String> properties, int capabilities)
        {
            Console.WriteLine("observer: contactProperties " + id + " " + capabilities + " " +
                              string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)));
        }
        public void applicationSettings(Dictionary<String, String> settings)
        {
            Console.WriteLine("observer: applicationSettings " + string.Join(", ", settings.Select(p => p.Key + "=" + p.Value)));
        }
        public void sessionCapabilities(int capabilities) { Console.WriteLine("observer: sessionCapabilities " + capabilities); }
        public void contactPresence(int id, int presence) { Console.WriteLine("observer: contactPresence " + id + " " + presence); }
        public void contactRemoved(int id) { Console.WriteLine("observer: contactRemoved " + id); }
    }

    class Program
    {
        static void Main(string[] args)
        {
            // A missing first argument passes an empty uuid, and gateway mode is on only when the
            // second argument is exactly "gateway". The connection is opened once, before any line
            // is read.
            TelriRiaWrapper wrapper = new TelriRiaWrapper(args.Length > 0 ? args[0] : "", args.Length > 1 && args[1] == "gateway", new PrintingObserver());
            wrapper.initwebsocket();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                // Only public methods are found, static or instance. An empty line gives an empty
                // name, which finds nothing.
                MethodInfo method = typeof(TelriRiaWrapper).GetMethod(words[0]);
                if (method == null)
                {
                    Console.WriteLine("no public method " + words[0]);
                    continue;
                }
                // Each parameter gets the same argument text, converted to the parameter's type by
                // Convert.ChangeType. With no argument the text is "", and a method without
                // parameters gets an empty array.
                object[] arguments = method.GetParameters().Select(p => Convert.ChangeType(words.Length > 1 ? words[1] : "", p.ParameterType)).ToArray();
                try
                {
                    // Static members such as stringToPresenceState are called with no target.
                    object result = method.Invoke(method.IsStatic ? null : wrapper, arguments);
                    Console.WriteLine("=> " + (method.ReturnType == typeof(void) ? "done" : result));
                }
                catch (TargetInvocationException ex)
                {
                    // An exception thrown inside the called method arrives wrapped in
                    // TargetInvocationException. Its inner exception is printed and the loop goes
                    // on to the next line.
                    Console.WriteLine("=> " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
                }
            }
        }
    }
}
