/*
 * Pairs one parsed CSV row with the ObjectId of its pipe.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace QuareRio.SELNOVEL.Services
{
    public class CreatedPipeRecord
    {
        public QuareRio.SELNOVEL.Models.PipeNetworkCsvRow Row;
        public ObjectId PipeId;
    }
}
