namespace CALDATO.Xamarin.Protocols.ViewModels
{
}
