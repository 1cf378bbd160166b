/*
 * Two plain holder types pair an ObjectId with a name, and ToString returns only that name, so any
 * list displaying them shows it.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace QuareRio.SELNOVEL.Services
{
    public class PartsListInfo
    {
        public ObjectId Id;
        public string Name;

        /// <summary>
        /// A null Name makes this return null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    public class PartFamilyInfo
    {
        public ObjectId Id;
        public string Name;

        public override string ToString()
        {
            return Name;
        }
    }
}
