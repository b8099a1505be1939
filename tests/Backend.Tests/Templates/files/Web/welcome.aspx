<html><body><a href="{Web.FullUrl}">Welcome</a></body></html>
