// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime (written from this add-in's callers; not AutoCAD).
namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, UsePickSet = 2 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName) { Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus { OK = 0, NullObjectId, WasErased, InvalidInput, NotApplicable, PointNotOnEntity, KeyNotFound, DuplicateKey, NotInDatabase, InvalidIndex }

    public class Exception : System.Exception
    {
        /// <summary>
        /// The message here is the bare enum name, such as NullObjectId; AutoCAD's messages carry
        /// an e prefix, as in eNullObjectId.
        /// </summary>
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString()) { ErrorStatus = errorStatus; }
        public Exception(ErrorStatus errorStatus, string message) : base(message) { ErrorStatus = errorStatus; }
        public ErrorStatus ErrorStatus { get; }
    }
}
