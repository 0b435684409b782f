/*
 * The program's browser, as the rest of the program sees it; nothing calls a member through it yet.
 */
namespace App.Browser;

public interface IBrowserHost2 { }
