namespace ZenteRa.Lib.Providers
{
    public class ApiDataProvider
    {
    }
}
