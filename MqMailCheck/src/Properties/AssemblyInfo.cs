using System.Runtime.CompilerServices;

// The tests feed mails to the mailbox processor's own entry for a list of mails.
[assembly: InternalsVisibleTo("Tests")]
