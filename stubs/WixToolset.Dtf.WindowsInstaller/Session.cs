// Stands in for the WixToolset.Dtf.WindowsInstaller package, which is not served here:
// only the members that CustomActions.cs calls. The session's log goes to standard output.
using System;
using System.Collections.Generic;

namespace WixToolset.Dtf.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public enum ActionResult
    {
        Success,
        Failure
    }

    public class Session
    {
        // customActionData: what Windows Installer hands a deferred custom action, "key=value;key=value".
        public Session(string customActionData)
        {
            foreach (string pair in customActionData.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] keyValue = pair.Split(new[] { '=' }, 2);
                CustomActionData[keyValue[0]] = keyValue.Length > 1 ? keyValue[1] : "";
            }
        }

        public IDictionary<string, string> CustomActionData { get; } = new Dictionary<string, string>();

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }

        public void Log(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }
}
