// Global usings the files of this part assume.
global using Core = Selbevex.Core;
// "SelbevexCentral.X" (StudioApp/ModuleAboutModal.cs) names selbevex central's provider namespace.
global using SelbevexCentral = Selbevex.Services.Providers.SelbevexCentral;
// StatusBar lives in RalriTor.Controls (one file names it so); every other file uses it bare.
global using RalriTor.Controls;
