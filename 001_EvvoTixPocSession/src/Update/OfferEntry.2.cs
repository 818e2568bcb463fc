namespace EvvoTix.Poc.Session.Update;
