namespace Shared.Contracts.Radio;

/// <summary>
/// Value object representing a FlexRadio model identity.
/// Holds the model name string and platform type.
/// </summary>
public sealed record RadioModel
{
    // Microburst platform models
    private static readonly RadioModel Unknown = new("UNKNOWN", RadioPlatform.Unknown);
    private static readonly RadioModel Flex6300 = new("FLEX-6300", RadioPlatform.Microburst);
    private static readonly RadioModel Flex6500 = new("FLEX-6500", RadioPlatform.Microburst);
    private static readonly RadioModel Flex6700 = new("FLEX-6700", RadioPlatform.Microburst);
    private static readonly RadioModel Flex6700R = new("FLEX-6700R", RadioPlatform.Microburst);

    // Deep Eddy platform models
    private static readonly RadioModel Flex6400 = new("FLEX-6400", RadioPlatform.DeepEddy);
    private static readonly RadioModel Flex6400M = new("FLEX-6400M", RadioPlatform.DeepEddy);
    public static readonly RadioModel Flex6600 = new("FLEX-6600", RadioPlatform.DeepEddy);
    public static readonly RadioModel Flex6600M = new("FLEX-6600M", RadioPlatform.DeepEddy);

    // Big Bend platform models
    private static readonly RadioModel Flex8400 = new("FLEX-8400", RadioPlatform.BigBend);
    private static readonly RadioModel Flex8400M = new("FLEX-8400M", RadioPlatform.BigBend);
    /// <summary>
    /// A new model needs both a field and a KnownModels entry, or FromName returns Unknown for it.
    /// </summary>
    private static readonly RadioModel Flex8600 = new("FLEX-8600", RadioPlatform.BigBend);
    private static readonly RadioModel Flex8600M = new("FLEX-8600M", RadioPlatform.BigBend);
    private static readonly RadioModel Au510 = new("AU-510", RadioPlatform.BigBend);
    private static readonly RadioModel Au510M = new("AU-510M", RadioPlatform.BigBend);
    private static readonly RadioModel Au520 = new("AU-520", RadioPlatform.BigBend);
    private static readonly RadioModel Au520M = new("AU-520M", RadioPlatform.BigBend);

    /// <summary>
    /// Static fields initialise in textual order, so this dictionary must stay below the model
    /// fields or their Name reads would hit null. Lookup ignores case, so "flex-6600" resolves, but
    /// it returns the stored instance, keeping the canonical spelling that IsMaestroModel's
    /// case-sensitive "M" check needs. A null name throws, while an unmatched name yields Unknown,
    /// which has no entry here.
    /// </summary>
    private static readonly Dictionary<string, RadioModel> KnownModels = new(StringComparer.OrdinalIgnoreCase)
    {
        [Flex6300.Name] = Flex6300,
        [Flex6500.Name] = Flex6500,
        [Flex6700.Name] = Flex6700,
        [Flex6700R.Name] = Flex6700R,

        [Flex6400.Name] = Flex6400,
        [Flex6400M.Name] = Flex6400M,
        [Flex6600.Name] = Flex6600,
        [Flex6600M.Name] = Flex6600M,

        [Flex8400.Name] = Flex8400,
        [Flex8400M.Name] = Flex8400M,
        [Flex8600.Name] = Flex8600,
        [Flex8600M.Name] = Flex8600M,
        [Au510.Name] = Au510,
        [Au510M.Name] = Au510M,
        [Au520.Name] = Au520,
        [Au520M.Name] = Au520M
    };

    /// <summary>
    /// Display name of the radio model (e.g., "FLEX-8600M", "AU-520").
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Platform type derived from the model.
    /// </summary>
    public RadioPlatform Platform { get; }

    /// <summary>
    /// Private, so every instance is one of the fields above and FromName never creates new ones.
    /// </summary>
    private RadioModel(string name, RadioPlatform platform)
    {
        Name = name;
        Platform = platform;
    }

    /// <summary>
    /// Resolves the model instance associated with the specified model name.
    /// </summary>
    public static RadioModel FromName(string modelName)
        => KnownModels.GetValueOrDefault(modelName, Unknown);

    /// <summary>
    /// Whether this model corresponds to a Maestro equipped version.
    /// </summary>
    public bool IsMaestroModel
        => Name.EndsWith("M", StringComparison.Ordinal);

    /// <inheritdoc cref="object.ToString"/>
    public override string ToString()
        => Name;
}
