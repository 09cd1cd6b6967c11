namespace Torveto.Services.MultiUser;
