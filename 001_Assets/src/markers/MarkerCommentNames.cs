// The issue chat's files name the comments of vim.Marker without "Marker." (from when they stood in vim itself).
global using Comment = vim.Marker.Comment;
global using TextComment = vim.Marker.TextComment;
global using AttachmentComment = vim.Marker.AttachmentComment;
global using BaseAttachmentComment = vim.Marker.BaseAttachmentComment;
global using MarkupsComment = vim.Marker.MarkupsComment;
global using DiffComment = vim.Marker.DiffComment;
global using DiffFileds = vim.Marker.Field;
