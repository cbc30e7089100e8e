// Tool of the EWS stand-in: makes accounts, folders and mail in its local store (EWS_STORE_DIR).
using System;
using EwsStore;
using MimeKit;

if (args.Length == 5 && args[0] == "account")
{
    MailStore.CreateAccount(args[1], args[2], args[3], args[4]);
}
else if (args.Length == 5 && args[0] == "folder")
{
    Console.WriteLine(MailStore.CreateFolder(args[1], args[2], args[3], args[4]));
}
else if (args.Length == 4 && args[0] == "deliver")
{
    Console.WriteLine(MailStore.Deliver(args[1], args[2], MimeMessage.Load(args[3])));
}
else
{
    Console.Error.WriteLine("usage: account <server> <address> <password> <display name>");
    Console.Error.WriteLine("       folder <server> <address> <parent: Inbox, Drafts, ... or a folder id> <name>");
    Console.Error.WriteLine("       deliver <server> <address> <file.eml>");
    Console.Error.WriteLine($"store: {MailStore.Root} (set {MailStore.DirectoryVariable} to change)");
    return 1;
}

return 0;
