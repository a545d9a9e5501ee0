namespace DiagPC
{
    public partial class FullDiagnosticRunner
    {
    }
}
