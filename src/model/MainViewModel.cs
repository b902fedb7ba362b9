namespace RalviTia.model
{
    // only ever passed as null (HttpHelper.SetUser, SetReceive)
    public class MainViewModel
    {
    }
}
