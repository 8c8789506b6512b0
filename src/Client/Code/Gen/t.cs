namespace CALDATO.Xamarin.Protocols.Gen
{
    /// <summary>
    /// The variables of the web purchase subscription: $jwt and $loginNonce.
    /// </summary>
    public class t<T1, T2>
    {
        public T1 Jwt { get; }
        public T2 LoginNonce { get; }

        public t(T1 jwt, T2 loginNonce)
        {
            Jwt = jwt;
            LoginNonce = loginNonce;
        }
    }
}
