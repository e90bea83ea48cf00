namespace PrileNix.Tasks.Client;

public partial class _Imports;
