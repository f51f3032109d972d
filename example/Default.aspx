<%@ Page Language="C#" %>
<%@ Register Assembly="PhotoLibrary" Namespace="PhotoLibrary" TagPrefix="pl" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Photo Library</title>
</head>
<body>
    <form runat="server">
        <pl:PhotoLibraryObject runat="server" PhotoPath="/photos" />
    </form>
</body>
</html>
