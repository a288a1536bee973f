using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Squeeze.Ui;

/// <summary>The licences of the open-source software that comes with Squeeze, as plain text.</summary>
public sealed class LicencesWindow : Window
{
    private const string Mit = """
        Permission is hereby granted, free of charge, to any person obtaining a copy of this software and associated documentation files (the "Software"), to deal in the Software without restriction, including without limitation the rights to use, copy, modify, merge, publish, distribute, sublicense, and/or sell copies of the Software, and to permit persons to whom the Software is furnished to do so, subject to the following conditions:

        The above copyright notice and this permission notice shall be included in all copies or substantial portions of the Software.

        THE SOFTWARE IS PROVIDED "AS IS", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO THE WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO EVENT SHALL THE AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM, OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN THE SOFTWARE.
        """;

    private const string Bsd = """
        Redistribution and use in source and binary forms, with or without modification, are permitted provided that the following conditions are met:

        1. Redistributions of source code must retain the above copyright notice, this list of conditions and the following disclaimer.
        2. Redistributions in binary form must reproduce the above copyright notice, this list of conditions and the following disclaimer in the documentation and/or other materials provided with the distribution.
        3. Neither the name of the copyright holder nor the names of its contributors may be used to endorse or promote products derived from this software without specific prior written permission.

        THIS SOFTWARE IS PROVIDED BY THE COPYRIGHT HOLDERS AND CONTRIBUTORS "AS IS" AND ANY EXPRESS OR IMPLIED WARRANTIES, INCLUDING, BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS FOR A PARTICULAR PURPOSE ARE DISCLAIMED. IN NO EVENT SHALL THE COPYRIGHT HOLDER OR CONTRIBUTORS BE LIABLE FOR ANY DIRECT, INDIRECT, INCIDENTAL, SPECIAL, EXEMPLARY, OR CONSEQUENTIAL DAMAGES (INCLUDING, BUT NOT LIMITED TO, PROCUREMENT OF SUBSTITUTE GOODS OR SERVICES; LOSS OF USE, DATA, OR PROFITS; OR BUSINESS INTERRUPTION) HOWEVER CAUSED AND ON ANY THEORY OF LIABILITY, WHETHER IN CONTRACT, STRICT LIABILITY, OR TORT (INCLUDING NEGLIGENCE OR OTHERWISE) ARISING IN ANY WAY OUT OF THE USE OF THIS SOFTWARE, EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGE.
        """;

    private const string Text = $"""
        Squeeze is built on the open-source software below. Thank you to everyone who made it.


        FFMPEG
        Reads, filters and encodes the video: ffmpeg.exe and ffprobe.exe, which sit beside Squeeze as separate programs. Squeeze runs them and does not change them, and any other build may take their place.
        Copyright (c) the FFmpeg developers. https://ffmpeg.org

        FFmpeg is free software; you can redistribute it and/or modify it under the terms of the GNU Lesser General Public License as published by the Free Software Foundation; either version 2.1 of the License, or (at your option) any later version.

        FFmpeg is distributed in the hope that it will be useful, but WITHOUT ANY WARRANTY; without even the implied warranty of MERCHANTABILITY or FITNESS FOR A PARTICULAR PURPOSE. See the GNU Lesser General Public License for more details.

        The licence in full: https://www.gnu.org/licenses/old-licenses/lgpl-2.1.html
        FFmpeg's source code: https://ffmpeg.org/download.html

        The build also holds the headers through which it reaches graphics cards' encoders: NVIDIA's codec headers, AMD's AMF and Intel's oneVPL, each under the MIT licence below.


        SVT-AV1
        The AV1 encoder in FFmpeg's build.
        Copyright (c) the Alliance for Open Media and the SVT-AV1 contributors. https://gitlab.com/AOMediaCodec/SVT-AV1
        Licensed under the BSD 3-Clause Clear licence, with the Alliance for Open Media Patent License 1.0; both are in its source, at the address above.


        LIBVPX
        The VP9 encoder in FFmpeg's build.
        Copyright (c) the WebM Project authors. https://chromium.googlesource.com/webm/libvpx
        Licensed under the BSD 3-clause licence below, with Google's additional grant of patent rights, which is in its source.


        OPUS
        The Opus sound encoder in FFmpeg's build.
        Copyright (c) Xiph.Org Foundation and the Opus contributors. https://opus-codec.org
        Licensed under the BSD 3-clause licence below.


        SQLITE
        Keeps the presets, the history and the settings.
        SQLite is in the public domain: its authors disclaim copyright to its source code. https://sqlite.org


        MICROSOFT.DATA.SQLITE
        Copyright (c) .NET Foundation and Contributors. https://github.com/dotnet/efcore
        Licensed under the MIT licence below.


        SQLITEPCLRAW
        Brings SQLite to .NET for Microsoft.Data.Sqlite.
        Copyright (c) Eric Sink and SourceGear. https://github.com/ericsink/SQLitePCL.raw
        Licensed under the Apache License 2.0: https://www.apache.org/licenses/LICENSE-2.0


        MICROSOFT.TOOLKIT.UWP.NOTIFICATIONS
        Shows the Windows notification when a queue is finished.
        Copyright (c) .NET Foundation and Contributors. https://github.com/CommunityToolkit/WindowsCommunityToolkit
        Licensed under the MIT licence below.


        THE MIT LICENCE

        {Mit}


        THE BSD 3-CLAUSE LICENCE

        {Bsd}
        """;

    public LicencesWindow(Window? owner)
    {
        Title = "Squeeze: open-source licences";
        Owner = owner is { IsVisible: true } ? owner : null;
        WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Width = 760;
        Height = 620;
        ShowInTaskbar = false;
        Background = Kit.Bg; Foreground = Kit.Fg; FontFamily = new FontFamily("Segoe UI");

        // A read-only box rather than a block of text, so any of it can be selected and copied.
        var text = new TextBox
        {
            Text = Text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontSize = 12.5,
            Padding = new Thickness(10),
            VerticalContentAlignment = VerticalAlignment.Top,
        };
        // Closed by its click rather than as a cancel button, which only closes a dialog: the shot
        // run shows this window without one.
        var close = new Button { Content = "Close", IsDefault = true };
        close.Click += (_, _) => Close();
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 12, 0, 0);

        var page = new DockPanel();
        DockPanel.SetDock(close, Dock.Bottom);
        page.Children.Add(close);
        page.Children.Add(text);
        Content = new Border { Padding = new Thickness(18), Child = page };
        SourceInitialized += (_, _) => MainWindow.TitleBar(this);
    }
}
