/*
 * Contract for building a lookup model of step bindings from compilation input.
 */
namespace RSATMigrationFusion.RecordingCompilation;

public interface IRecordingCompiler
{
    RecordingCompilationModel Compile(RecordingCompilationInput input);
}
