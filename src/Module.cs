/*
 * Runs the compression module's InitProcs when this assembly's module initializes.
 */
using System.Runtime.CompilerServices;
using XSharp;
static class Module
{
    [ModuleInitializer]
    public static void RunInitProcs()=>ReportPro3_Compression.Functions.InitProcs();
}
