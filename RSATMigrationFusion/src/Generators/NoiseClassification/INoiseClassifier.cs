/*
 * Declares a classifier contract that judges one step by its index within the whole step list.
 */
using System.Collections.Generic;
using RSATMigrationFusion.Objects;

namespace RSATMigrationFusion.Generators.NoiseClassification;

internal interface INoiseClassifier
{
    NoiseClassificationResult Evaluate(IReadOnlyList<RsatTestCaseStep> steps, int index);
}
