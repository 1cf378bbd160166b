/*
 * Declares three workflow choices: exporting CSV, building from CSV, and building from the
 * drawing.
 */
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using QuareRio.SELNOVEL.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace QuareRio.SELNOVEL.UI;

/// <summary>
/// Members take implicit values 0, 1 and 2 in declared order.
/// </summary>
public enum IntegratedWorkflow
{
    ExportCsv,
    BuildFromCsv,
    BuildFromDrawing
}
