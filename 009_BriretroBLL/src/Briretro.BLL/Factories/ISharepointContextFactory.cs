namespace Briretro.BLL.Factories
{
    public interface ISharepointContextFactory
    {
        bool ValidateToken();
    }
}
