namespace CALDATO.Xamarin.Protocols.Model.ValueTypes
{
}
