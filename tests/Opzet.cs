using Xunit;

// De tests delen omgevingsvariabelen (EVRIZA_DROP_MAP, ...) en statische staat: één voor één.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
